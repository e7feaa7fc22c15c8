/*
 * Runs a tray application that notices text selected in other windows, reads it, and shows a
 * translation popup. A 70 ms timer polls the mouse and Shift key. When one is released it
 * schedules a read about 250 ms later. That read tries UI Automation text ranges first, then falls
 * back to sending Ctrl+C for PDF-like windows, restoring the clipboard afterwards. The shared
 * generation counter is bumped by every dismissal, pause or new gesture, and each async step
 * compares it with the value it captured, so stale reads and translations are dropped.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Forms;

namespace LightTranslate {
    /// <summary>
    /// Application context that owns the tray icon, popup, bubble, polling timer and hotkey window,
    /// and all of their shared state for the lifetime of the message loop.
    /// </summary>
    public class App : ApplicationContext {
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int count);
        [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll")] static extern IntPtr GetClipboardOwner();
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(Keys key);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr window, int id);

        /// <summary>
        /// Treats a window as a PDF viewer when its process name is in a fixed set of browser and
        /// reader names and its title contains ".pdf" in any case. Any failure, such as a process
        /// that has already exited, counts as not a PDF window.
        /// </summary>
        static bool PdfWindow(IntPtr window) {
            try {
                var title = new StringBuilder(1024);
                GetWindowText(window, title, title.Capacity);
                uint pid; GetWindowThreadProcessId(window, out pid);
                var name = Process.GetProcessById((int)pid).ProcessName;
                return (name == "msedge" || name == "chrome" || name == "Acrobat" || name == "AcroRd32") && title.ToString().IndexOf(".pdf", StringComparison.OrdinalIgnoreCase) >= 0;
            } catch { return false; }
        }
        /// <summary>
        /// Set on each release in Tick; true only when the release looked like a selection (a drag,
        /// a Shift release or a quick second click), so the Ctrl+C fallback is not tried after a
        /// plain click.
        /// </summary>
        bool pdfGesture;

        /// <summary>
        /// GetAsyncKeyState returns a negative value while a key is held. Requiring left button,
        /// Shift, Ctrl and Alt all up keeps the synthetic Ctrl+C from combining with keys the user
        /// is still pressing, and the generation and foreground checks stop a copy into a window
        /// the user has left.
        /// </summary>
        bool SamePdfGesture(int version, IntPtr window) {
            return pdfGesture && version == generation && !paused && !settingsOpen && GetForegroundWindow() == window &&
                GetAsyncKeyState(Keys.LButton) >= 0 && GetAsyncKeyState(Keys.ShiftKey) >= 0 && GetAsyncKeyState(Keys.ControlKey) >= 0 && GetAsyncKeyState(Keys.Menu) >= 0;
        }

        /// <summary>
        /// Copies the clipboard into a new DataObject so it can be restored after the synthetic
        /// copy. It returns false, meaning "do not touch the clipboard", when any format is outside
        /// the plain-text, HTML, RTF and Locale set or a string exceeds 1,048,576 characters. An
        /// empty clipboard yields true with an empty snapshot.
        /// </summary>
        static bool SnapshotTextClipboard(out DataObject snapshot) {
            snapshot = new DataObject();
            try {
                var data = Clipboard.GetDataObject();
                if (data == null) return true;
                foreach (var format in data.GetFormats(false)) {
                    if (format != "UnicodeText" && format != "Text" && format != "System.String" &&
                        format != "HTML Format" && format != "Rich Text Format" && format != "Locale") return false;
                    var value = data.GetData(format, false);
                    if (value is string) {
                        // Limits what is held in memory. Returning false here makes
                        // CopyPdfSelection give up instead of replacing a large clipboard it could
                        // not put back.
                        if (((string)value).Length > 1048576) return false;
                        snapshot.SetData(format, false, value);
                    } else if (format == "Locale" && value is MemoryStream) {
                        var original = ((MemoryStream)value).ToArray();
                        snapshot.SetData(format, false, new MemoryStream(original));
                    } else return false;
                }
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Clipboard fallback: sends Ctrl+C to the viewer, waits for the clipboard sequence number
        /// to move, reads the text and restores the earlier contents. It returns null whenever the
        /// gesture became stale, the copy did not come from the viewer, or the text is blank or
        /// longer than the limit.
        /// </summary>
        async Task<Selection> CopyPdfSelection(int version, IntPtr window, int limit) {
            if (!SamePdfGesture(version, window) || !PdfWindow(window)) return null;
            var beforeSequence = GetClipboardSequenceNumber();
            DataObject snapshot;
            // If the sequence number moved while the snapshot was being taken, the snapshot may
            // mix two clipboard states, so nothing is sent.
            if (!SnapshotTextClipboard(out snapshot) || beforeSequence != GetClipboardSequenceNumber())
                return null;

            var changed = beforeSequence;
            string copied = null;
            try {
                if (!SamePdfGesture(version, window)) return null;
                SendKeys.SendWait("^c");
                // Polls up to 10 times, 40 ms apart, giving the viewer about 400 ms to publish the
                // copy. A read that throws is retried on the next attempt.
                for (int attempt = 0; attempt < 10; attempt++) {
                    await Task.Delay(40);
                    var current = GetClipboardSequenceNumber();
                    if (current != beforeSequence) {
                        uint owner, viewer; GetWindowThreadProcessId(GetClipboardOwner(), out owner);
                        GetWindowThreadProcessId(window, out viewer);
                        if (owner != viewer) return null;   // A newer foreign copy owns the clipboard; leave it untouched.
                        changed = current;   // Our copy landed: from here on the finally block puts the snapshot back.
                    }
                    if (!SamePdfGesture(version, window)) return null;
                    if (current != beforeSequence) {
                        try {
                            if (!Clipboard.ContainsText()) return null;
                            copied = Clipboard.GetText();
                            // Rejects the text if another copy landed between reading the sequence
                            // number and reading the text.
                            if (current != GetClipboardSequenceNumber()) return null;
                            break;
                        } catch { }
                    }
                }
                // Example: with a limit of 6000, a 6001-character copy is rejected, but the
                // finally block still restores the clipboard because changed differs from
                // beforeSequence.
                if (changed == beforeSequence || string.IsNullOrWhiteSpace(copied) || copied.Length > limit) return null;
                return new Selection { Text = copied, Context = copied };
            } catch {
                return null;
            } finally {
                // Restores only when this method's own copy is still the newest clipboard content,
                // so a copy the user made meanwhile is not overwritten.
                if (changed != beforeSequence && GetClipboardSequenceNumber() == changed) {
                    try {
                        // An empty snapshot means the clipboard was empty before, so it is cleared
                        // rather than set to an object with no formats.
                        if (snapshot.GetFormats(false).Length == 0) Clipboard.Clear();
                        else Clipboard.SetDataObject(snapshot, true);
                    } catch { }
                }
            }
        }
        const string CurrentVersion = "0.7";
        NotifyIcon tray; Popup popup; Bubble bubble; System.Windows.Forms.Timer timer; Hotkeys hotkeys;
        ToolStripMenuItem appToggle; string lastApp = ""; Config config = Config.Load();
        bool mouseDown, shiftDown, paused, reading, settingsOpen;
        /// <summary>
        /// generation invalidates in-flight work; due is the masked tick count at which the pending
        /// read runs, with 0 meaning none is pending; release and sourceWindow are the point and
        /// window of the last accepted release.
        /// </summary>
        int generation; long due; Point release; IntPtr sourceWindow = IntPtr.Zero; Selection selection;
        CancellationTokenSource request;
        CancellationTokenSource wordRequest;
        /// <summary>
        /// Press position and the previous release's point, time and window, used by Tick to
        /// recognise drags and double clicks.
        /// </summary>
        Point pressPoint, lastRelease; long lastReleaseTime; IntPtr lastReleaseWindow = IntPtr.Zero;

        /// <summary>
        /// demo shows the preset example, live immediately translates Program.Example, and
        /// otherwise a startup balloon is shown and an update check is scheduled.
        /// </summary>
        public App(bool demo, bool live = false) {
            popup = new Popup(() => OpenSettings()); popup.TranslateRequested = () => Translate();
            // Hiding the popup cancels both the translation and the word lookup, so late results
            // are not rendered into a hidden popup.
            popup.VisibleChanged += delegate { if (!popup.Visible) { if (request != null) request.Cancel(); if (wordRequest != null) wordRequest.Cancel(); } };
            // Clicking the bubble swaps it for the full popup and starts translating the stored
            // selection.
            bubble = new Bubble(() => { bubble.Hide(); ShowSelection(); Translate(); });
            popup.TargetSelected = Refine; popup.SourceSelected = RefineEnglish;
            var menu = new ContextMenuStrip();
            menu.Items.Add("本地翻译设置", null, delegate { OpenSettings(); });
            menu.Items.Add("离线示例：Tangential", null, delegate { Demo(); });
            menu.Items.Add("翻译剪贴板（Ctrl+Alt+T）", null, delegate { FromClipboard(); });
            appToggle = new ToolStripMenuItem("在此应用停用划词");
            appToggle.Click += delegate { ToggleCurrentApp(); };
            menu.Items.Add(appToggle);
            menu.Items.Add("不取词的应用…", null, delegate { EditExcludedApps(); });
            menu.Items.Add("检查更新", null, async delegate { await CheckForUpdate(true); });
            // The per-app toggle is hidden until a read has recorded a process name in lastApp,
            // and its text says whether that app is currently excluded.
            menu.Opening += delegate { appToggle.Visible = lastApp.Length > 0;
                appToggle.Text = AppFilter.Contains(config.ExcludedApps, lastApp) ? "在 " + lastApp + " 中恢复划词" : "在 " + lastApp + " 中停用划词"; };
            var pause = new ToolStripMenuItem("暂停划词") { CheckOnClick = true };
            // Bumping generation and clearing due drops any pending or running read when pausing
            // or resuming.
            pause.CheckedChanged += delegate { paused = pause.Checked; generation++; due = 0; bubble.Hide(); popup.Hide(); };
            menu.Items.Add(pause); menu.Items.Add("退出", null, delegate { ExitThread(); });
            tray = new NotifyIcon();
            tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); tray.Text = "轻译离线版 · 选中文字后翻译";
            tray.ContextMenuStrip = menu; tray.Visible = true; tray.DoubleClick += delegate { OpenSettings(); };
            tray.BalloonTipClicked += delegate { if (tray.BalloonTipTitle != null && tray.BalloonTipTitle.Contains("有新版本")) UpdateChecker.OpenDownloadPage(); };
            // Hotkey messages go to the hidden Hotkeys window, which calls FromClipboard. If
            // registration fails, the tray menu entry remains the only route.
            hotkeys = new Hotkeys(() => FromClipboard());
            // MOD_ALT | MOD_CONTROL | MOD_NOREPEAT, 'T'
            if (!RegisterHotKey(hotkeys.Handle, 1, 0x4003, 0x54))
                ShowBalloon(4000, "轻译", "Ctrl+Alt+T 已被占用，请用托盘菜单翻译剪贴板。", ToolTipIcon.Info);
            // The 70 ms interval sets the polling resolution of Tick, so release detection and the
            // 250 ms delay are both accurate only to about one interval.
            timer = new System.Windows.Forms.Timer { Interval = 70 }; timer.Tick += delegate { Tick(); }; timer.Start();
            if (demo) Demo();
            else ShowBalloon(5000, "轻译离线版 " + CurrentVersion + " 已启动", "选中英文或中文即可互译，无需 API Key。首次翻译需加载模型。", ToolTipIcon.Info);
            if (live) {
                selection = new Selection { Text = Program.Example, Context = Program.Example };
                release = Cursor.Position; ShowSelection(); Translate();
            }
            // Automatic update checks start 15 seconds after launch. The one-shot timer stops and
            // disposes itself on its first tick.
            if (!demo && !live) {
                var later = new System.Windows.Forms.Timer { Interval = 15000 };
                later.Tick += async delegate { later.Stop(); later.Dispose(); await CheckForUpdate(false); };
                later.Start();
            }
        }
        // ShowBalloonTip does not set BalloonTipTitle, which the click handler reads.
        void ShowBalloon(int timeout, string title, string text, ToolTipIcon icon) { tray.BalloonTipTitle = title; tray.ShowBalloonTip(timeout, title, text, icon); }
        /// <summary>
        /// Automatic checks honour config.CheckUpdates and stay silent on failure or when already
        /// current. Manual checks always report an outcome.
        /// </summary>
        async Task CheckForUpdate(bool manual) {
            if (!manual && !config.CheckUpdates) return;
            try {
                var release = await UpdateChecker.Check("offline", System.Threading.CancellationToken.None);
                if (release != null) {
                    ShowBalloon(10000, "轻译离线版有新版本 " + release.Display,
                        (release.Notes.Length > 0 ? release.Notes + "\n" : "") + "点击此提示打开官网下载页。升级会保留模型、运行组件和设置。", ToolTipIcon.Info);
                } else if (manual) ShowBalloon(3000, "轻译离线版", "当前已是最新版本 " + CurrentVersion + "。", ToolTipIcon.Info);
            } catch {
                if (manual) ShowBalloon(3000, "轻译离线版", "暂时无法检查更新，请稍后重试或直接访问官网。", ToolTipIcon.Info);
            }
        }
        /// <summary>
        /// Flips the exclusion for the last app read. A failed save is ignored, so the change holds
        /// for this session even if it is not persisted.
        /// </summary>
        void ToggleCurrentApp() {
            if (lastApp.Length == 0) return;
            bool excluded = AppFilter.Toggle(config.ExcludedApps, lastApp);
            try { config.Save(); } catch { }
            ShowBalloon(3000, "轻译离线版", excluded ? "已在 " + lastApp + " 中停用划词；手动复制后仍可按 Ctrl+Alt+T 翻译。" : "已在 " + lastApp + " 中恢复划词。", ToolTipIcon.Info);
        }
        /// <summary>
        /// settingsOpen blocks re-entry and makes Tick and ReadSelection ignore releases while the
        /// dialog is up. generation and due are reset so a pending read does not fire behind it.
        /// </summary>
        void EditExcludedApps() {
            if (settingsOpen) return;
            settingsOpen = true; generation++; due = 0; bubble.Hide(); popup.Hide();
            try {
                try { if (AppFilter.Edit(null, config.ExcludedApps, lastApp)) config.Save(); } catch { MessageBox.Show("设置保存失败，请将软件放到有写入权限的文件夹。"); }
            } finally { settingsOpen = false; }
        }
        /// <summary>
        /// Same guard as EditExcludedApps. It also cancels a running translation before the modal
        /// settings dialog opens.
        /// </summary>
        void OpenSettings() {
            if (settingsOpen) return;
            settingsOpen = true; generation++; due = 0;
            if (request != null) request.Cancel();
            bubble.Hide();
            try { using (var s = new Settings(config)) s.ShowDialog(); }
            finally { settingsOpen = false; }
        }
        /// <summary>
        /// Identifies windows of this process, so selecting text in the popup itself does not start
        /// a new capture.
        /// </summary>
        static bool Own(IntPtr window) { uint pid; GetWindowThreadProcessId(window, out pid); return (int)pid == Process.GetCurrentProcess().Id; }

        /// <summary>
        /// Runs on every timer tick. It detects press and release edges by comparing current key
        /// states with those saved on the previous tick, handles dismissal, and starts a due read
        /// once its delay has passed.
        /// </summary>
        void Tick() {
            bool down = GetAsyncKeyState(Keys.LButton) < 0;
            bool shift = GetAsyncKeyState(Keys.ShiftKey) < 0;
            var point = Cursor.Position;
            // Records where a press began so the release can be measured as a drag.
            if (down && !mouseDown) pressPoint = point;
            if (GetAsyncKeyState(Keys.Escape) < 0) { popup.Hide(); bubble.Hide(); generation++; due = 0; }
            // Clicking elsewhere dismisses everything.
            if (down && !mouseDown && !popup.Bounds.Contains(point) && !bubble.Bounds.Contains(point)) { popup.Hide(); bubble.Hide(); generation++; due = 0; }

            // A left-button release or a Shift release (keyboard selection) counts as a possible
            // end of selection.
            if ((mouseDown && !down) || (shiftDown && !shift)) {
                if (!paused && !settingsOpen && !Own(GetForegroundWindow())) {
                    sourceWindow = GetForegroundWindow();
                    // Masking the sign bit keeps the tick count non-negative, so it can be
                    // compared with due, where 0 means idle.
                    var releaseTime = Environment.TickCount & int.MaxValue;
                    // Distances are Manhattan. Example: press at (100,100) and release at
                    // (103,102) gives 3+2=5 ≥ 4, a drag. Two releases 300 ms apart at (50,50) and
                    // (53,54) in the same window give 7 < 8, a double click.
                    pdfGesture = (shiftDown && !shift) || (Math.Abs(point.X - pressPoint.X) + Math.Abs(point.Y - pressPoint.Y)) >= 4 ||
                        (lastReleaseWindow == sourceWindow && releaseTime - lastReleaseTime < 500 &&
                        (Math.Abs(point.X - lastRelease.X) + Math.Abs(point.Y - lastRelease.Y)) < 8);
                    lastRelease = point; lastReleaseTime = releaseTime; lastReleaseWindow = sourceWindow;
                    // Example: a release at masked tick 10000 sets due to 10250. The first tick at
                    // or after that runs ReadSelection.
                    release = point; due = (Environment.TickCount & int.MaxValue) + 250; generation++;
                }
            }
            mouseDown = down; shiftDown = shift;
            // A read is skipped while another is running. Because due is cleared first, a release
            // during a read is not retried later.
            if (due > 0 && (Environment.TickCount & int.MaxValue) >= due && !reading) { due = 0; ReadSelection(); }
        }

        /// <summary>
        /// Captures generation, release point and window before any await, and checks them again
        /// after each await so a newer gesture or a window change discards this read. The reading
        /// flag is cleared in finally even when a step throws.
        /// </summary>
        async void ReadSelection() {
            reading = true;
            int version = generation;
            var p = release; var w = sourceWindow;
            try {
                const int PdfLimit = 6000;
                string executable = AppFilter.ProcessName(w);
                if (executable.Length > 0) lastApp = executable;
                if (AppFilter.Contains(config.ExcludedApps, executable)) return;
                Selection s = null;
                // UI Automation is tried up to 3 times, 180 ms apart, on a worker thread, because
                // some providers publish the selection late.
                for (int attempt = 0; attempt < 3; attempt++) {
                    if (attempt > 0) await Task.Delay(180);
                    if (version != generation || paused || settingsOpen || GetForegroundWindow() != w || GetAsyncKeyState(Keys.LButton) < 0) return;
                    s = await Task.Run(() => Capture(p, w));
                    if (s != null) break;
                }
                // Falls back to the clipboard copy, which itself requires a PDF-like window and a
                // selection gesture.
                if (s == null) s = await CopyPdfSelection(version, w, PdfLimit);
                if (s == null || version != generation || paused || settingsOpen || GetForegroundWindow() != w || GetAsyncKeyState(Keys.LButton) < 0) return;
                selection = s;
                // Places the bubble 8 and 14 scaled pixels below-right of the release, clamped to
                // the monitor's working area. Example: near the right edge, Right minus the bubble
                // width wins.
                bubble.Location = new Point(Math.Min(p.X + Ui.S(8), Screen.FromPoint(p).WorkingArea.Right - bubble.Width), Math.Min(p.Y + Ui.S(14), Screen.FromPoint(p).WorkingArea.Bottom - bubble.Height));
                if (config.AutoTranslate) { ShowSelection(); Translate(); } else bubble.Show();
            } catch { } finally { reading = false; }
        }

        // Browsers expose page text as TextPattern ranges rather than a native EDIT control.
        // ReadRange isolates each provider read so that a failing provider only skips that range.
        public static Selection ReadRange(Func<string> selected, Func<string> context, int limit) {
            string text; try { text = selected(); } catch { return null; }
            // The length check uses the selected text only; the context can be longer.
            if (string.IsNullOrWhiteSpace(text) || text.Length > limit) return null;
            var value = text;
            try { var nearby = context(); if (!string.IsNullOrWhiteSpace(nearby)) value = nearby; } catch { }
            return new Selection { Text = text, Context = value };
        }

        /// <summary>
        /// Searches the element under the cursor and the focused element, each walked through the
        /// control view and then the raw view, for a TextPattern with a non-empty selection. It
        /// never reads from password fields or from elements owned by a process other than the
        /// target window's.
        /// </summary>
        public static Selection Capture(Point point, IntPtr window) {
            uint pid; GetWindowThreadProcessId(window, out pid);
            if (pid == 0) return null;
            var candidates = new System.Collections.Generic.List<AutomationElement>();
            try { candidates.Add(AutomationElement.FromPoint(new System.Windows.Point(point.X, point.Y))); } catch { }
            try { candidates.Add(AutomationElement.FocusedElement); } catch { }
            foreach (var candidate in candidates) foreach (TreeWalker walker in new[] { TreeWalker.ControlViewWalker, TreeWalker.RawViewWalker }) {
                var item = candidate;
                // Walk up a bounded, same-process ancestor chain from each candidate.
                for (int ancestor = 0; ancestor < 16 && item != null; ancestor++) {
                    try {
                        // Crossing into another process or a password element ends this chain, but
                        // the next walker or candidate is still tried.
                        if (item.Current.IsPassword || item.Current.ProcessId != (int)pid) break;
                    } catch { break; }
                    try {
                        object pattern;
                        if (item.TryGetCurrentPattern(TextPattern.Pattern, out pattern)) {
                            var ranges = ((TextPattern)pattern).GetSelection();
                            foreach (var range in ranges) {
                                // Reads at most 6001 characters, so a selection over 6000 is
                                // detected and rejected by the 6000 limit instead of being
                                // truncated.
                                Func<string> selected = () => range.GetText(6001);
                                // Widens a copy of the range by 800 characters on each side for
                                // context. The cap of 7600 equals 6000 plus 1600.
                                Func<string> nearby = () => { var wide = range.Clone(); wide.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -800); wide.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, 800); return wide.GetText(7600); };
                                var result = ReadRange(selected, nearby, 6000);
                                if (result != null) return result;
                            }
                        }
                    } catch { }
                    try { item = walker.GetParent(item); } catch { break; }
                }
            }
            return null;
        }

        void ShowSelection() {
            if (selection == null) return;
            // Chooses the translation direction from whether the selected text is Chinese.
            popup.SetDirection(Lang.IsChinese(selection.Text));
            popup.Reset(selection.Text); popup.Place(release); popup.Show();
        }

        // ---- Bidirectional exact-definition lookup ----------------------------------------------

        void Refine(string chinese, int start, int length) { if (!popup.TryKnownTarget(chinese)) Track(RefineCore(chinese, start, length)); }
        /// <summary>
        /// Uses a known alignment from the current answer when the popup has one, and only
        /// otherwise asks the engine.
        /// </summary>
        void RefineEnglish(int start, int length) { if (!popup.TryKnownSource(start, length)) Track(RefineEnglishCore(start, length)); }
        /// <summary>
        /// Counts running lookups on the popup and swallows lookup exceptions, because an async
        /// void method would otherwise crash the loop.
        /// </summary>
        async void Track(Task lookup) {
            popup.Lookups++;
            try { try { await lookup; } catch { } } finally { popup.Lookups--; }
        }

        /// <summary>
        /// Starting a lookup cancels the previous one. The popup texts are captured so the result
        /// can be checked against what is still displayed.
        /// </summary>
        async Task RefineCore(string chinese, int start, int length) {
            if (wordRequest != null) wordRequest.Cancel();
            wordRequest = new CancellationTokenSource();
            var cancellation = wordRequest; var englishAtStart = popup.Source.Text; var targetAtStart = popup.Target.Text;
            popup.Status.Text = "正在确认“" + chinese + "”对应的" + (popup.SourceIsChinese ? "中文" : "英文") + "…";
            try {
                var match = await Engine.Match(config, englishAtStart, targetAtStart, chinese, cancellation.Token);
                // Drops the result if a newer lookup replaced this one, the popup closed, or its
                // texts changed during the await.
                if (!ReferenceEquals(cancellation, wordRequest) || !popup.Visible || popup.Source.Text != englishAtStart || popup.Target.Text != targetAtStart) return;
                if (match != null) popup.Refine(match, start, length);
                else popup.Status.Text = "暂时无法确定对应词语，请多选一两个字重试。";
            } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { } catch { if (ReferenceEquals(cancellation, wordRequest)) { popup.Status.Text = "词语查询暂时失败，请重新选择。"; } }
        }

        /// <summary>
        /// Same pattern as RefineCore, for a span of the source box given by start and length.
        /// </summary>
        async Task RefineEnglishCore(int start, int length) {
            if (wordRequest != null) wordRequest.Cancel();
            wordRequest = new CancellationTokenSource();
            var cancellation = wordRequest; var englishAtStart = popup.Source.Text; var targetAtStart = popup.Target.Text;
            popup.Status.Text = "正在定位“" + englishAtStart.Substring(start, length) + "”对应的" + (popup.SourceIsChinese ? "英文" : "中文") + "…";
            try {
                var match = await Engine.MatchEnglish(config, englishAtStart, targetAtStart, start, length, cancellation.Token);
                // Also requires the same span to still be selected, so a result for an old
                // selection is never highlighted.
                if (ReferenceEquals(cancellation, wordRequest) && !cancellation.IsCancellationRequested && popup.Visible && popup.Source.Text == englishAtStart && popup.Target.Text == targetAtStart && popup.Source.SelectionStart == start && popup.Source.SelectionLength == length) {
                    if (match != null) popup.Exact(match);
                    else popup.Status.Text = "没有确定的独立对应，可选中完整短语重试。";
                }
            } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { } catch { if (ReferenceEquals(cancellation, wordRequest)) { popup.Status.Text = "定位暂时失败，请重新选择。"; } }
        }

        /// <summary>
        /// Only the newest request may update the popup. Each branch compares its token source with
        /// the request field before touching the UI.
        /// </summary>
        async void Translate() {
            if (selection == null) return;
            if (request != null) request.Cancel();
            request = new CancellationTokenSource(); var current = request;
            popup.Run.Enabled = false; popup.Status.Text = "正在本机翻译…首次加载可能稍慢。";
            try {
                // The callback receives an answer before word alignments finish; it renders it and
                // keeps the Run button disabled until the final answer.
                var answer = await Engine.Translate(config, selection, current.Token, a => {
                    if (ReferenceEquals(current, request) && !current.IsCancellationRequested) { popup.Render(a); popup.Run.Enabled = false; popup.Status.Text = "译文已完成，正在生成中英词语对应…"; }
                });
                if (!ReferenceEquals(current, request) || current.IsCancellationRequested) return;
                popup.Render(answer);
            } catch (OperationCanceledException) {
                // Shows the cancel message only if no newer request exists. A hidden popup cancels
                // the request but leaves this message for the next show.
                if (ReferenceEquals(current, request)) { popup.Status.Text = "已取消或请求超时，可重试。"; popup.Run.Enabled = true; }
            } catch (Exception ex) {
                if (ReferenceEquals(current, request) && !current.IsCancellationRequested) { popup.Status.Text = ex is HttpRequestException ? "无法连接本机引擎，请关闭轻译后重新打开。" : ex.Message; popup.Run.Enabled = true; }
            }
        }

        /// <summary>
        /// Hotkey and menu path. It bumps generation so a pending automatic read cannot replace the
        /// clipboard selection.
        /// </summary>
        void FromClipboard() {
            generation++; due = 0; bubble.Hide();
            try {
                if (!Clipboard.ContainsText()) { MessageBox.Show("请先选中文字并按 Ctrl+C，再按 Ctrl+Alt+T。"); return; }
                var text = Clipboard.GetText();
                // Applies the same 6000-character ceiling as automatic capture.
                if (string.IsNullOrWhiteSpace(text) || text.Length > 6000) { MessageBox.Show("请复制 1–6000 个字符。建议复制完整句子以保留上下文。"); return; }
                selection = new Selection { Text = text, Context = text }; release = Cursor.Position;
                ShowSelection(); Translate();
            } catch { MessageBox.Show("剪贴板暂时无法读取，请重试。"); }
        }

        /// <summary>
        /// Shows a preset answer without calling the engine. Cancelling the running request keeps
        /// its result from overwriting the demo.
        /// </summary>
        void Demo() {
            generation++; due = 0;
            if (request != null) request.Cancel(); bubble.Hide();
            selection = new Selection { Text = "Tangential component of the magnetic field intensity vector H is continuous.", Context="" };
            release = Cursor.Position; ShowSelection();
            popup.Render(new Answer { translation = "磁场强度矢量 H 的切向分量是连续的。", alignments = new System.Collections.Generic.List<Pair> { new Pair{source="Tangential",target="切向"}, new Pair{source="component",target="分量"}, new Pair{source="magnetic field intensity",target="磁场强度"}, new Pair{source="vector",target="矢量"}, new Pair{source="H",target="H"}, new Pair{source="is continuous",target="是连续的"} }, note = "离线演示（预置译文）：选中“切向”查看 Tangential。" });
        }

        protected override void ExitThreadCore() {
            // The timer is stopped first so no new read starts during shutdown. The hotkey is
            // unregistered before the window handle it was bound to is released.
            timer.Stop(); if (request != null) request.Cancel(); if (wordRequest != null) wordRequest.Cancel(); LocalRuntime.Stop(); UnregisterHotKey(hotkeys.Handle, 1); hotkeys.ReleaseHandle();
            tray.Visible = false; tray.Dispose(); bubble.Dispose(); popup.Dispose();
            base.ExitThreadCore();
        }

        /// <summary>
        /// Hidden native window that receives hotkey messages. It calls the action for every
        /// WM_HOTKEY (0x0312) it gets, whatever the hotkey id.
        /// </summary>
        class Hotkeys : NativeWindow {
            Action action;
            public Hotkeys(Action a) { action = a; CreateHandle(new CreateParams { Caption = "" }); }
            protected override void WndProc(ref Message m) { if (m.Msg == 0x0312) action(); base.WndProc(ref m); }
        }
    }
}
