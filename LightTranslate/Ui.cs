/*
 * Scales layout values to the screen DPI, detects the icon font and styles windows through native
 * calls whose failures are ignored. The scale and the font check are each computed once and cached
 * in static fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace LightTranslate {
    public static class Ui {
        /// <summary>
        /// Zero means not yet measured. K reads the screen DPI once and never goes below 1, so a
        /// failed read or a low DPI leaves sizes unscaled.
        /// </summary>
        private static float k;
        public static float K {
            get {
                if (k <= 0f) {
                    try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) k = g.DpiX / 96f; }
                    catch { k = 1f; }
                    if (k < 1f) k = 1f;
                }
                return k;
            }
        }
        /// <summary>
        /// Example: at 144 DPI K is 1.5, so S(10) returns 15 and S(3) returns 4, since Math.Round
        /// rounds 4.5 to the even number.
        /// </summary>
        public static int S(float v) { return (int)Math.Round(v * K); }

        // Segoe MDL2 Assets ships with Windows 10/11.
        private static bool? icons;
        public static bool HasIconFont {
            get {
                if (icons == null) {
                    // Windows substitutes another font when the requested one is missing, so
                    // comparing the created font's name shows whether the real one is installed.
                    try { using (var f = new Font("Segoe MDL2 Assets", 10f)) icons = f.Name == "Segoe MDL2 Assets"; }
                    catch { icons = false; }
                }
                return icons.Value;
            }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);

        public static readonly string FontName = "Microsoft YaHei UI";

        // Win11 rounds popups; older systems ignore this.
        public static void RoundCorners(IntPtr hwnd) {
            try { int preference = 2; DwmSetWindowAttribute(hwnd, 33, ref preference, 4); }
            catch { }
        }

        public static void DarkScrollBars(IntPtr hwnd) {
            try { SetWindowTheme(hwnd, "DarkMode_Explorer", null); } catch { }
        }

        public static void DragWindow(Form f) {
            // Mouse capture is released before the message is sent to the form's handle.
            ReleaseCapture();
            SendMessage(f.Handle, 0x00A1, (IntPtr)0x0002, IntPtr.Zero);
        }
    }
}
