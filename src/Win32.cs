/*
 * Measures the screen's horizontal DPI once, as a factor that layout code multiplies pixel sizes
 * by.
 */
using System;
using System.Drawing;

namespace Valmeza
{
    public static class Win32
    {
        private static float factor = 0;

        /// <summary>
        /// Screen DPI divided by 96 (1.0 at 100 %, 1.5 at 150 %); measured once.
        /// </summary>
        public static float getDpiScalingFactor()
        {
            if (factor == 0)
            {
                try
                {
                    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                        factor = g.DpiX / 96f;
                }
                catch (Exception)
                {
                    // 1 is cached on failure, so the failing call is not tried again.
                    factor = 1;
                }
            }
            return factor;
        }
    }
}
