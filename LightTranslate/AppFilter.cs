/*
 * Keeps the list of process names where selected text is not read, matched case-insensitively and
 * without ".exe". ProcessName turns a window handle into a bare process name, and Contains and
 * Toggle test and flip membership. Edit runs the dialog text through Parse and copies the result
 * into the same list object, so every holder of that list sees the change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace LightTranslate {
    public static class AppFilter {
        /// <summary>
        /// Default entries are bare process names; DefaultList returns a fresh copy, so edits never
        /// change this array.
        /// </summary>
        public static readonly string[] Defaults = {
            "KeePass", "KeePassXC", "1Password", "Bitwarden", "Dashlane",
            "LastPass", "Enpass", "WindowsTerminal", "cmd", "powershell", "pwsh", "mstsc"
        };

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

        public static List<string> DefaultList() { return new List<string>(Defaults); }

        /// <summary>
        /// Returns an empty string for a zero handle, an unknown process id or a process that has
        /// exited, which Contains treats as not listed.
        /// </summary>
        public static string ProcessName(IntPtr window) {
            if (window == IntPtr.Zero) return "";
            uint pid; GetWindowThreadProcessId(window, out pid);
            if (pid == 0) return "";
            try { using (Process p = Process.GetProcessById((int)pid)) return p.ProcessName; }
            catch { return ""; }
        }

        public static bool Contains(List<string> list, string name) {
            if (list == null || string.IsNullOrEmpty(name)) return false;
            // Only the stored entry is cleaned; name is compared as given, so callers pass names
            // without ".exe", as Process.ProcessName returns them.
            foreach (string s in list)
                if (s != null && string.Equals(Clean(s), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // true if the app is now in the list, false if removed
        public static bool Toggle(List<string> list, string name) {
            if (Contains(list, name)) {
                // RemoveAll drops every matching entry, so duplicates such as "cmd" and "CMD.exe"
                // all go in one toggle.
                list.RemoveAll(delegate(string x) { return x != null && string.Equals(Clean(x), name, StringComparison.OrdinalIgnoreCase); });
                return false;
            }
            list.Add(name);
            return true;
        }

        public static string Clean(string name) {
            string n = (name ?? "").Trim();
            if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 4);
            return n;
        }

        public static List<string> Parse(string text) {
            var list = new List<string>();
            // Newlines, commas and semicolons, in both ASCII and full-width forms, separate names.
            // Example: "cmd.exe，CMD; notepad" gives "cmd" and "notepad", because the second entry
            // duplicates the first.
            foreach (string part in (text ?? "").Split(new[] { '\r', '\n', ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)) {
                string n = Clean(part);
                // Empty names, names over 100 characters and duplicates are dropped.
                if (n.Length > 0 && n.Length <= 100 && !Contains(list, n)) list.Add(n);
            }
            return list;
        }

        public static bool Edit(IWin32Window owner, List<string> list, string currentApp) {
            using (var f = new Form()) {
                f.Text = "不取词的应用"; f.ClientSize = new Size(470, 400);
                f.Font = new Font(Ui.FontName, 10f);
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
                var info = new Label {
                    Text = "以下程序中划选文字时，轻译不读取选区，也不模拟复制。\n" +
                           "每行一个进程名（可在任务管理器“详细信息”中查看），不含 .exe。" +
                           (string.IsNullOrEmpty(currentApp) ? "" : "\n最近取词的程序：" + currentApp),
                    Left = 18, Top = 14, Width = 436, Height = 72
                };
                f.Controls.Add(info);
                var box = new TextBox {
                    Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
                    Left = 18, Top = 92, Width = 434, Height = 244,
                    Text = string.Join("\r\n", list)
                };
                f.Controls.Add(box);
                var reset = new Button { Text = "恢复默认", Left = 18, Top = 350, Width = 110, Height = 32 };
                // Reset only changes the text box; the list is untouched until Save is pressed.
                reset.Click += delegate { box.Text = string.Join("\r\n", Defaults); };
                f.Controls.Add(reset);
                var cancel = new Button { Text = "取消", Left = 246, Top = 350, Width = 96, Height = 32, DialogResult = DialogResult.Cancel };
                f.Controls.Add(cancel);
                var save = new Button { Text = "保存", Left = 356, Top = 350, Width = 96, Height = 32, DialogResult = DialogResult.OK };
                f.Controls.Add(save);
                f.AcceptButton = save; f.CancelButton = cancel;
                if (f.ShowDialog(owner) != DialogResult.OK) return false;
                List<string> replacement = Parse(box.Text);
                // The contents are replaced in place rather than assigning a new list, so the
                // caller's reference stays current. Cancel or closing the dialog returns false and
                // leaves the list as it was.
                list.Clear(); list.AddRange(replacement);
                return true;
            }
        }
    }
}
