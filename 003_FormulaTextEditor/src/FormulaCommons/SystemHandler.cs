using System;
using System.Drawing;

namespace FormulaCommons
{
    /// <summary>
    /// The screen's dots per inch, read once from the system.
    /// </summary>
    public static class SystemHandler
    {
        public static readonly double DpiX;
        public static readonly double DpiY;

        static SystemHandler()
        {
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                DpiX = graphics.DpiX;
                DpiY = graphics.DpiY;
            }
        }
    }
}
