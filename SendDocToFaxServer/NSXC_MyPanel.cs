/*
 * Panel that, after normal painting, draws a one-pixel line in the system dark control colour
 * along its bottom edge.
 */
namespace TalriVia
{
    [System.ComponentModel.DesignerCategory("Code")]
    internal class NSXC_MyPanel : System.Windows.Forms.Panel
    {
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            {
                int y = ClientRectangle.Bottom - 1;
                e.Graphics.DrawLine(System.Drawing.SystemPens.ControlDark, 0, y, Width, y);
            }
        }
    }
}
