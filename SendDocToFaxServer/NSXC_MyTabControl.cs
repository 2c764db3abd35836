using System.Runtime.InteropServices;

namespace TalriVia
{

    /// <summary>Define and implement a handy custom TabControl</summary>
    internal class NSXC_MyTabControl : System.Windows.Forms.TabControl
    {
        public bool hide_tabs;
        /// <summary> From TCM_ADJUSTRECT helper structure to modify the behaviour of Windows callback method</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        private System.Drawing.Point fix_location;
        private System.Drawing.Size fix_size;

        //Initialization
        public NSXC_MyTabControl()
        {
            this.fix_location = new System.Drawing.Point(-3, 0);
            this.fix_size = new System.Drawing.Size(3, 3);
        }
        /// <summary> From TCM_ADJUSTRECT helper structure for positioning Left and Top</summary>
        public System.Drawing.Point FixLocation
        {
            get { return this.fix_location; }
            set { this.fix_location = value; }
        }
        /// <summary>From TCM_ADJUSTRECT helper structure for sizing Right and Bottom</summary>
        public System.Drawing.Size FixSize
        {
            get { return this.fix_size; }
            set { this.fix_size = value; }
        }

        /// <summary>Re-definition WndProc to handle with TabControl</summary>
        /// <param name="m">Inherited parameter msg</param>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            //If this message corresponds with adjust the size of tabs
            const int TcmAdjustRect = 0x1300 + 40;

            // TcmAdjustRect is 0x1300 + 40 = 0x1328, the TCM_ADJUSTRECT message.
            if (m.Msg == TcmAdjustRect)
            {
                //and this message is for tab headers
                if (this.hide_tabs)
                {
                    // Returning without calling base leaves the rectangle unchanged, so no space
                    // is reserved for the tab headers.
                    m.Result = (System.IntPtr)1;
                    return;
                }
                //get windows callback parameter
                RECT rect = (RECT)m.GetLParam(typeof(RECT));
                // Offsets are applied before base handling, so base works from the shifted
                // rectangle. With the defaults, Left 10 becomes 7 and Right 200 becomes 203.
                rect.Left += this.fix_location.X;
                rect.Top += this.fix_location.Y;
                rect.Right += this.fix_size.Width;
                rect.Bottom += this.fix_size.Height;
                // Copies the edited struct back into the lParam buffer; without it the changes
                // stay in the local copy.
                Marshal.StructureToPtr(rect, m.LParam, true);
            }
            //do not forget the base class.
            base.WndProc(ref m);
        }
    }
}
