/*
 * Shows the app's own windows with the offline demo content and saves a PNG of each into a folder:
 * the popup as the tray's offline demo fills it, the "译" bubble and the Settings dialog. Each is
 * captured through PrintWindow, as the test modes capture the popup.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LightTranslate {
    public static class UiPreview {
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        public static void Save(string folder) {
            Directory.CreateDirectory(folder);
            // The demo start fills and shows the popup exactly as the tray's offline demo does.
            using (var app = new App(true)) {
                Popup popup = null;
                foreach (Form form in Application.OpenForms) if (form is Popup) popup = (Popup)form;
                if (popup == null) throw new Exception("demo popup not shown");
                Capture(popup, Path.Combine(folder, "popup.png"));
                popup.Hide();
                using (var bubble = new Bubble(delegate { })) Capture(bubble, Path.Combine(folder, "bubble.png"));
                using (var settings = new Settings(new Config())) Capture(settings, Path.Combine(folder, "settings.png"));
                app.ExitThread();
            }
        }

        static void Capture(Form form, string path) {
            form.Show();
            Application.DoEvents();
            using (var bitmap = new Bitmap(form.Width, form.Height))
            using (var graphics = Graphics.FromImage(bitmap)) {
                IntPtr dc = graphics.GetHdc();
                try { PrintWindow(form.Handle, dc, 2); }
                finally { graphics.ReleaseHdc(dc); }
                bitmap.Save(path);
            }
        }
    }
}
