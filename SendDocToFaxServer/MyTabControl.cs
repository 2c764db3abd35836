/*
 * Tab control that intercepts the Windows TCM_ADJUSTRECT message, either skipping its default
 * handling when hide_tabs is set or shifting the rectangle by FixLocation and FixSize before the
 * default handler sees it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace TalriVia {
  [System.ComponentModel.DesignerCategory("Code")]
  class MyTabControl : TabControl {

    /// <summary>
    /// Field order must match the Win32 RECT layout, because the message's lParam is read and
    /// written through this struct.
    /// </summary>
    private struct RECT {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;
    }

    public bool hide_tabs;
    private Point fix_location;
    private Size fix_size;

    public MyTabControl() {
      // By default the rectangle grows 3 pixels to the left, 3 to the right and 3 at the bottom,
      // with the top unchanged.
      fix_location = new Point(-3, 0);
      fix_size = new Size(3, 3);
    }

    public Point FixLocation {
      get { return fix_location; }
      set { fix_location = value; }
    }

    public Size FixSize {
      get { return fix_size; }
      set { fix_size = value; }
    }

    protected override void WndProc(ref Message m) {
      if (m.Msg == 0x1328) {  // TCM_ADJUSTRECT
        if (hide_tabs) {
          // Returns without calling the base handler, so the rectangle stays as the sender passed
          // it.
          m.Result = (IntPtr) 1;
          return;
        }
        var rc = (RECT) m.GetLParam(typeof(RECT));
        rc.Left += fix_location.X;
        rc.Top += fix_location.Y;
        rc.Right += fix_size.Width;
        rc.Bottom += fix_size.Height;
        Marshal.StructureToPtr(rc, m.LParam, true);
      }
      base.WndProc(ref m);
    }
  }
}
