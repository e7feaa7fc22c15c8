/*
 * Builds a borderless, always-on-top popup that shows a source text and its translation in two
 * read-only rich text boxes and highlights paired phrases between them. Pairs are held as spans,
 * each an offset and length in Source and an offset and length in Target. Spans come from
 * Engine.Align on Render, and further pairs arrive through Exact and Refine. User selections flow
 * out through the SourceSelected and TargetSelected callbacks; callers answer with Exact or
 * Refine. The shared syncing flag stops the selection changes those methods make from re-entering
 * Highlight. Speech reads the English side through one lazily created SpeechSynthesizer, and
 * pairedEnglish and lastPickEnglish decide which words are read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Speech.Synthesis;
using System.Windows.Forms;

namespace LightTranslate {
    public class Popup : Form {
        public static readonly Color Bg = Color.FromArgb(24, 32, 29);
        public static readonly Color Edge = Color.FromArgb(51, 64, 59);
        public static readonly Color Divider = Color.FromArgb(38, 48, 44);
        public static readonly Color Ink = Color.FromArgb(242, 246, 244);
        public static readonly Color Muted = Color.FromArgb(157, 176, 168);
        public static readonly Color Mint = Color.FromArgb(127, 211, 181);
        public static readonly Color MintText = Color.FromArgb(15, 23, 20);
        public static readonly Color HoverBg = Color.FromArgb(38, 48, 44);
        public static readonly Color HighlightBack = Mint;
        /// <summary>
        /// Glyphs are shown only when Ui.HasIconFont is true; otherwise the Face properties and
        /// IconButton fall back to Chinese text labels.
        /// </summary>
        private const string IconSpeak = "\ue767", IconStop = "\ue71a", IconCopy = "\ue8c8", IconSettings = "\ue713";
        private string SpeakFace { get { return Ui.HasIconFont ? IconSpeak : "朗读"; } }
        private string StopFace { get { return Ui.HasIconFont ? IconStop : "停止"; } }
        private SpeechSynthesizer speaker;
        /// <summary>
        /// Non-null exactly while a prompt started here is still speaking. ReadEnglish treats it as
        /// the toggle state, and the completion handler compares against it.
        /// </summary>
        private Prompt activeSpeech;
        private Button speakSentence, speakWord, copy, setting;
        private readonly ToolTip tips = new ToolTip();
        public RichTextBox Source, Target;
        public Label Status;
        public Button Run;
        public Action TranslateRequested;
        public Action<string, int, int> TargetSelected;
        public Action<int, int> SourceSelected;
        public bool SourceIsChinese;
        private Label heading;
        /// <summary>
        /// English words paired with the latest Chinese selection, joined by spaces. An empty
        /// string means no pairing is known.
        /// </summary>
        private string pairedEnglish = "";
        /// <summary>
        /// True when the latest selection was made in the English box, so "读选词" reads that box's
        /// selection directly.
        /// </summary>
        private bool lastPickEnglish;
        /// <summary>
        /// Only read here: when it is positive, ReadEnglish reports that a lookup is still pending.
        /// </summary>
        public int Lookups;
        private List<Span> spans = new List<Span>();
        /// <summary>
        /// Set while code changes selections or text, so the SelectionChanged and SelectSide
        /// handlers ignore those changes.
        /// </summary>
        private bool syncing;
        private int footerTop, targetContent, sourceContent;

        /// <summary>
        /// Clearing activeSpeech before cancelling makes the SpeakCompleted handler ignore the
        /// cancelled prompt's completion, because its ReferenceEquals check then fails.
        /// </summary>
        private void StopSpeech() {
            activeSpeech = null;
            if (speaker != null) speaker.SpeakAsyncCancelAll();
            if (speakSentence != null) speakSentence.Text = SpeakFace;
        }

        /// <summary>
        /// A click while a prompt is active only stops speech. When selected is false, the whole
        /// English box is read. When it is true, the English selection is read if the last pick was
        /// English, otherwise pairedEnglish is read.
        /// </summary>
        private void ReadEnglish(bool selected) {
            if (activeSpeech != null) { StopSpeech(); return; }
            var box = SourceIsChinese ? Target : Source;
            string text;
            if (!selected) text = box.Text;
            else if (lastPickEnglish) text = box.SelectedText;
            else if (pairedEnglish.Length > 0) text = pairedEnglish;
            else {
                // Chooses the most specific hint: no translation yet; a lookup in flight; a
                // Chinese selection with no pair found yet; or nothing selected.
                Status.Text = Target.TextLength == 0
                    ? "请先翻译，再朗读所选中文对应的英文。"
                    : Lookups > 0
                        ? "正在查找所选中文对应的英文，标出对应后再点“读选词”。"
                        : (SourceIsChinese ? Source : Target).SelectionLength > 0
                            ? "还没有找到所选中文对应的英文；可等待标出对应，或换一两个字重新选择。"
                            : "请先选中英文词语，或选中中文词语，再点“读选词”朗读对应英文。";
                return;
            }
            if (string.IsNullOrWhiteSpace(text)) {
                Status.Text = selected ? "请先选中英文词语，或选中中文词语后朗读对应英文。" : (SourceIsChinese ? "请先翻译，再朗读英文译文。" : "请先选择英文原文。");
                return;
            }
            try {
                if (speaker == null) {
                    speaker = new SpeechSynthesizer();
                    // Completion can arrive off the UI thread, so the handler marshals through
                    // BeginInvoke. The InvalidOperationException catch covers the handle being
                    // destroyed between the check and the call.
                    speaker.SpeakCompleted += (s, e) => {
                        if (IsDisposed || !IsHandleCreated) return;
                        try { BeginInvoke((Action)(() => {
                            // Ignores completions of older prompts, so a new prompt's Stop face is
                            // not reset by a prompt that was cancelled earlier.
                            if (!ReferenceEquals(activeSpeech, e.Prompt)) return;
                            activeSpeech = null; speakSentence.Text = SpeakFace;
                            if (e.Error != null) Status.Text = "朗读失败，请检查系统语音和音频输出。";
                        })); } catch (InvalidOperationException) {}
                    };
                }
                string voice = null;
                // Takes the first enabled installed voice whose culture's two-letter language name
                // is "en". The list is scanned again on every read.
                foreach (var installed in speaker.GetInstalledVoices()) {
                    if (installed.Enabled && installed.VoiceInfo.Culture.TwoLetterISOLanguageName == "en") {
                        voice = installed.VoiceInfo.Name;
                        break;
                    }
                }
                if (voice == null) {
                    Status.Text = "未找到英语语音：请在 Windows 语音设置中添加英语语音后重启轻译。";
                    return;
                }
                speaker.SelectVoice(voice);
                speaker.SetOutputToDefaultAudioDevice();
                activeSpeech = speaker.SpeakAsync(text);
                speakSentence.Text = StopFace;
            } catch (Exception) {
                // Any failure while selecting the voice, setting the output or speaking resets the
                // toggle state before the error is reported.
                StopSpeech();
                Status.Text = "无法启动英语朗读，请检查 Windows 英语语音和音频输出。";
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // Speech is cancelled before the synthesizer is disposed, and the field is cleared
                // so later StopSpeech calls skip it.
                if (speaker != null) { speaker.SpeakAsyncCancelAll(); speaker.Dispose(); speaker = null; }
                tips.Dispose();
            }
            base.Dispose(disposing);
        }

        public bool TryKnownSource(int start, int length) {
            // Matches only a span whose Source start and length are exactly equal to the given
            // range. A hit marks and reports that pair through Exact.
            foreach (var span in spans) if (span.S == start && span.SL == length) { Exact(span); return true; }
            return false;
        }

        /// <summary>
        /// Uses Target's current SelectionStart together with the string's length, so the string
        /// must be the text currently selected in Target.
        /// </summary>
        public bool TryKnownTarget(string chinese) {
            int start = Target.SelectionStart;
            foreach (var span in spans) if (span.T == start && span.TL == chinese.Length) { Exact(span); return true; }
            return false;
        }

        /// <summary>
        /// Lets the popup appear without taking focus away from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        /// <summary>
        /// settings is called when the gear button is clicked. The footer buttons are positioned
        /// from footerTop before Relayout moves them under the resized boxes.
        /// </summary>
        public Popup(Action settings) {
            Text = "轻译";
            ShowInTaskbar = false;
            TopMost = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // KeyPreview lets the form see Escape even when a text box has focus.
            KeyPreview = true;
            DoubleBuffered = true;
            BackColor = Bg;
            ForeColor = Ink;
            Font = new Font(Ui.FontName, 9F);
            int width = Ui.S(440);
            ClientSize = new Size(width, Ui.S(272));
            footerTop = Ui.S(234);
            heading = new Label { Text = "英 → 中", Left = Ui.S(14), Top = Ui.S(12), AutoSize = true, ForeColor = Muted, BackColor = Bg };
            Controls.Add(heading);
            heading.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) Ui.DragWindow(this); };
            MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) Ui.DragWindow(this); };
            setting = IconButton(IconSettings, "设置", width - Ui.S(8) - Ui.S(30));
            setting.Click += (s, e) => settings();
            copy = IconButton(IconCopy, "复制", setting.Left - Ui.S(32));
            copy.Click += (s, e) => CopyTranslation();
            speakSentence = IconButton(IconSpeak, "朗读", copy.Left - Ui.S(32));
            speakSentence.Click += (s, e) => ReadEnglish(false);
            speakSentence.AccessibleName = "朗读英文整句或停止朗读"; copy.AccessibleName = "复制译文"; setting.AccessibleName = "设置";
            tips.SetToolTip(speakSentence, "朗读英文整句（英译中读原文，中译英读译文）；再次点击停止。不扣翻译额度。");
            tips.SetToolTip(copy, "复制译文"); tips.SetToolTip(setting, "设置");
            Target = Box(Ui.S(44), Ui.S(100), 13.5F, Ink);
            Source = Box(Ui.S(150), Ui.S(76), 10F, Muted);
            // Selection changes highlight pairs live. Mouse and key release then report the
            // settled selection through SelectSide; key release reports only when text is
            // selected.
            Source.SelectionChanged += (s, e) => Highlight(false);
            Target.SelectionChanged += (s, e) => Highlight(true);
            Target.MouseUp += (s, e) => SelectSide(false);
            Target.KeyUp += (s, e) => { if (Target.SelectionLength > 0) SelectSide(false); };
            Source.MouseUp += (s, e) => SelectSide(true);
            Source.KeyUp += (s, e) => { if (Source.SelectionLength > 0) SelectSide(true); };
            speakWord = TextButton("读选词", Mint, Ui.S(64), width - Ui.S(10) - Ui.S(64));
            speakWord.Click += (s, e) => ReadEnglish(true);
            speakWord.AccessibleName = "朗读选中的英文，或所选中文对应的英文";
            tips.SetToolTip(speakWord, "选中英文词语直接朗读；选中中文词语，标出对应后朗读对应英文。不调用翻译服务。");
            Run = TextButton("翻译", Muted, Ui.S(52), speakWord.Left - Ui.S(54));
            Run.Click += (s, e) => { if (TranslateRequested != null) TranslateRequested(); };
            Status = new Label { Left = Ui.S(16), Top = footerTop + Ui.S(1), Width = Run.Left - Ui.S(20), Height = Ui.S(36), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = Muted, BackColor = Bg }; Controls.Add(Status);
            Status.TextChanged += (s, e) => tips.SetToolTip(Status, Status.Text);
            // Hiding stops speech, and a user close only hides the popup, so the same instance and
            // its state are reused.
            VisibleChanged += (s, e) => { if (!Visible) StopSpeech(); };
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Hide(); };
            FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
            // Content heights are recorded before Relayout, which sizes each box to fit its text.
            Target.ContentsResized += (s, e) => { targetContent = e.NewRectangle.Height; Relayout(); };
            Source.ContentsResized += (s, e) => { sourceContent = e.NewRectangle.Height; Relayout(); };
            Relayout();
        }

        private void Relayout() {
            // Each box's height is its content height plus Ui.S(4), clamped between Ui.S(30) and
            // Ui.S(150) for Target and between Ui.S(24) and Ui.S(110) for Source.
            int targetHeight = Math.Max(Ui.S(30), Math.Min(Ui.S(150), targetContent + Ui.S(4)));
            int sourceHeight = Math.Max(Ui.S(24), Math.Min(Ui.S(110), sourceContent + Ui.S(4)));
            Target.SetBounds(Ui.S(16), Ui.S(44), ClientSize.Width - Ui.S(32), targetHeight);
            Source.SetBounds(Ui.S(16), Target.Bottom + Ui.S(10), ClientSize.Width - Ui.S(32), sourceHeight);
            // The footer, the status label, the buttons and the window height all follow Source's
            // bottom edge, so the window grows and shrinks with the text.
            footerTop = Source.Bottom + Ui.S(10);
            Status.Top = footerTop + Ui.S(1);
            Run.Top = speakWord.Top = footerTop + Ui.S(5);
            ClientSize = new Size(ClientSize.Width, footerTop + Ui.S(36));
            // When a taller window would cross the bottom of the working area, it moves up, but
            // never above the area's top.
            if (Visible) { Rectangle area = Screen.FromControl(this).WorkingArea; if (Bottom > area.Bottom) Top = Math.Max(area.Top, area.Bottom - Height); }
            Invalidate();
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Ui.RoundCorners(Handle); Ui.DarkScrollBars(Source.Handle); Ui.DarkScrollBars(Target.Handle); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // Draws a one-pixel border, and a divider at footerTop that separates the text from
            // the footer.
            using (var p = new Pen(Edge)) e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            using (var p = new Pen(Divider)) e.Graphics.DrawLine(p, 1, footerTop, ClientSize.Width - 2, footerTop);
        }

        private Button IconButton(string glyph, string fallback, int left) {
            var b = new FlatButton { Text = Ui.HasIconFont ? glyph : fallback, Left = left, Top = Ui.S(5), Size = new Size(Ui.S(30), Ui.S(30)), FlatStyle = FlatStyle.Flat, BackColor = Bg, ForeColor = Muted, TabStop = false, Cursor = Cursors.Hand, Font = Ui.HasIconFont ? new Font("Segoe MDL2 Assets", 10F) : new Font(Ui.FontName, 8F), UseCompatibleTextRendering = false };
            b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = HoverBg; b.FlatAppearance.MouseDownBackColor = Edge; Controls.Add(b); return b;
        }
        private Button TextButton(string text, Color fore, int width, int left) {
            var b = new FlatButton { Text = text, Left = left, Top = footerTop + Ui.S(5), Size = new Size(width, Ui.S(28)), FlatStyle = FlatStyle.Flat, BackColor = Bg, ForeColor = fore, TabStop = false, Cursor = Cursors.Hand, Font = new Font(Ui.FontName, 9F) };
            b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = HoverBg; b.FlatAppearance.MouseDownBackColor = Edge; Controls.Add(b); return b;
        }
        private RichTextBox Box(int top, int height, float size, Color fore) {
            var b = new RichTextBox { Left = Ui.S(16), Top = top, Width = ClientSize.Width - Ui.S(32), Height = height, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Bg, ForeColor = fore, Font = new Font(Ui.FontName, size), HideSelection = true, DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical, Cursor = Cursors.IBeam };
            Controls.Add(b); return b;
        }
        private void CopyTranslation() {
            if (Target.TextLength == 0) { Status.Text = "还没有译文可复制。"; return; }
            try { Clipboard.SetText(Target.Text); Status.Text = "已复制译文。"; } catch { Status.Text = "复制失败，请重试。"; }
        }
        /// <summary>
        /// Resets colors across all text in both boxes and leaves each box fully selected, so
        /// callers set selections again afterwards.
        /// </summary>
        private void ClearMarks() {
            Source.SelectAll(); Source.SelectionBackColor = Bg; Source.SelectionColor = Muted;
            Target.SelectAll(); Target.SelectionBackColor = Bg; Target.SelectionColor = Ink;
        }
        /// <summary>
        /// Leaves the box's selection on the marked range; Exact and Refine rely on this when they
        /// read SelectedText.
        /// </summary>
        private static void Mark(RichTextBox box, int start, int length) { box.Select(start, length); box.SelectionBackColor = HighlightBack; box.SelectionColor = MintText; }

        /// <summary>
        /// Hyphens count as word characters, so a caret inside "well-known" takes the whole word;
        /// digits and apostrophes end a word.
        /// </summary>
        private static bool WordChar(char c) { return c == '-' || (char.IsLetter(c) && !Lang.IsCjk(c)); }
        private void SelectSide(bool sourceBox) {
            RichTextBox box = sourceBox ? Source : Target;
            // True when the box the user selected in holds English: Source when the direction is
            // English to Chinese, Target otherwise.
            bool english = sourceBox != SourceIsChinese;
            if (syncing || Target.TextLength == 0) return;
            int start = box.SelectionStart, length = box.SelectionLength;
            if (english) {
                // With no selection, the caret grows to the surrounding word. For "a well-known"
                // with the caret at 5, i walks back to 2 and j walks forward to 12, which gives
                // start 2 and length 10.
                if (length == 0) { int i = start; while (i > 0 && WordChar(box.Text[i - 1])) i--; int j = start; while (j < box.TextLength && WordChar(box.Text[j])) j++; start = i; length = j - i; }
                while (length > 0 && char.IsWhiteSpace(box.Text[start])) { start++; length--; }
                while (length > 0 && char.IsWhiteSpace(box.Text[start + length - 1])) length--;
                // English picks must be 1 to 100 characters after trimming, and Chinese picks 1 to
                // 40. Picks outside these ranges raise no callback.
                if (length == 0 || length > 100) return;
                box.Select(start, length);
            } else if (length < 1 || length > 40) return;
            if (sourceBox) { if (SourceSelected != null) SourceSelected(start, length); }
            else if (TargetSelected != null) TargetSelected(box.Text.Substring(start, length), start, length);
        }

        public void SetDirection(bool chineseSource) { SourceIsChinese = chineseSource; heading.Text = chineseSource ? "中 → 英" : "英 → 中"; }
        /// <summary>
        /// Marks one pair on both sides and shows it as source ↔ target. pairedEnglish takes
        /// whichever side is English, and the span is added to spans unless an identical one is
        /// already there.
        /// </summary>
        public void Exact(Span p) {
            syncing = true;
            try {
                ClearMarks();
                Mark(Source, p.S, p.SL); Mark(Target, p.T, p.TL);
                // Scrolls Target to the caret that Mark left at the pair's range, so the marked
                // Chinese or English comes into view.
                Target.ScrollToCaret();
                Source.Select(p.S, p.SL); string english = Source.SelectedText;
                Target.Select(p.T, p.TL);
                Status.Text = english + " ↔ " + Target.SelectedText;
                pairedEnglish = SourceIsChinese ? Target.SelectedText : english;
                bool known = false;
                foreach (var span in spans) if (span.S == p.S && span.SL == p.SL && span.T == p.T && span.TL == p.TL) known = true;
                if (!known) spans.Add(p);
            } finally { syncing = false; }
        }
        /// <summary>
        /// Clears everything tied to the previous text, so stale spans cannot mark ranges in the
        /// new text.
        /// </summary>
        public void Reset(string text) {
            StopSpeech();
            syncing = true; spans.Clear(); pairedEnglish = ""; lastPickEnglish = false; Source.Text = text; Target.Text = ""; Status.Text = "选中中文或英文，查看对应词语。"; Run.Enabled = true; syncing = false;
        }
        public void Render(Answer answer) {
            // syncing suppresses Highlight while Target's text is replaced. A non-blank note from
            // the answer replaces the usual status text.
            syncing = true; pairedEnglish = ""; lastPickEnglish = false; Target.Text = answer.translation; spans = Engine.Align(Source.Text, answer); syncing = false;
            Status.Text = spans.Count == 0 ? "翻译完成；未获得有效的词语对应关系。" : "选中任一词语查看对应 · 对应由模型推断";
            if (!string.IsNullOrWhiteSpace(answer.note)) Status.Text = answer.note;
            Run.Enabled = true;
        }
        /// <summary>
        /// Marks every non-overlapping, case-insensitive occurrence of english in Source. Matching
        /// resumes just after each hit; for "go" in "Go go", both words are marked.
        /// </summary>
        public void Refine(string english, int targetStart, int targetLength) {
            syncing = true;
            try {
                ClearMarks();
                int from = 0;
                while (from < Source.TextLength) {
                    int match = Source.Text.IndexOf(english, from, StringComparison.OrdinalIgnoreCase);
                    if (match < 0) break;
                    Mark(Source, match, english.Length);
                    from = match + english.Length;
                }
                // Source's selection is cleared, while Target is left selected on the marked
                // range, so Target.SelectedText below is the paired target text.
                Source.Select(0, 0);
                Mark(Target, targetStart, targetLength);
                Status.Text = Target.SelectedText + " ↔ " + english + "（模型对应）";
                pairedEnglish = SourceIsChinese ? Target.SelectedText : english;
            } finally { syncing = false; }
        }
        /// <summary>
        /// chinese is true when the event came from Target. The local english is true when the
        /// other side is English, meaning the user selected in the Chinese box.
        /// </summary>
        private void Highlight(bool chinese) {
            if (syncing) return;
            bool english = chinese != SourceIsChinese;
            lastPickEnglish = !english;
            if (english) pairedEnglish = "";
            if (spans.Count == 0) return;
            syncing = true;
            try {
                RichTextBox box = chinese ? Target : Source;
                var matchingEnglish = new SortedDictionary<int, string>();
                int selectionStart = box.SelectionStart, selectionLength = box.SelectionLength;
                // Both selections are saved because Mark moves them. They are restored at the end,
                // so the user's selection survives the recoloring.
                int originalSourceStart = Source.SelectionStart, originalSourceLength = Source.SelectionLength;
                int originalTargetStart = Target.SelectionStart, originalTargetLength = Target.SelectionLength;
                ClearMarks();
                foreach (var p in spans) {
                    int s = chinese ? p.T : p.S, len = chinese ? p.TL : p.SL;
                    // A span is marked only when its range on the selected side lies wholly inside
                    // the selection. With the selection 5 to 11, a span at 6 of length 3 is
                    // marked, but one at 10 of length 3 is not.
                    if (selectionLength > 0 && s >= selectionStart && s + len <= selectionStart + selectionLength) {
                        Mark(Source, p.S, p.SL);
                        Mark(Target, p.T, p.TL);
                        if (english) {
                            // Keyed by the English start offset, so pairedEnglish lists the
                            // English words in text order, and spans that share a start are read
                            // once.
                            int sortKey = SourceIsChinese ? p.T : p.S;
                            if (!matchingEnglish.ContainsKey(sortKey))
                                matchingEnglish[sortKey] = SourceIsChinese ? Target.Text.Substring(p.T, p.TL) : Source.Text.Substring(p.S, p.SL);
                        }
                    }
                }
                if (english) pairedEnglish = string.Join(" ", matchingEnglish.Values);
                Source.Select(originalSourceStart, originalSourceLength);
                Target.Select(originalTargetStart, originalTargetLength);
            } finally { syncing = false; }
        }

        /// <summary>
        /// Offsets the window from the point by Ui.S(14) right and Ui.S(20) down, then clamps it
        /// inside the working area of that point's screen. Math.Max is applied last, so the
        /// top-left corner stays on screen.
        /// </summary>
        public void Place(Point point) {
            Rectangle area = Screen.FromPoint(point).WorkingArea;
            Location = new Point(Math.Max(area.Left, Math.Min(point.X + Ui.S(14), area.Right - Width)), Math.Max(area.Top, Math.Min(point.Y + Ui.S(20), area.Bottom - Height)));
        }
    }
}
