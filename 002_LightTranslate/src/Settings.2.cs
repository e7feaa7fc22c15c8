using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace LightTranslate {
public class Settings : Form {
    public Settings(Config config) {
        Text = "轻译 · 本地版设置"; ClientSize = new Size(540, 285); Font = new Font("Microsoft YaHei UI", 10);
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        Controls.Add(new Label { Text = "本机翻译已配置  ·  Qwen3 4B", Left = 22, Top = 22, Width = 490, Height = 30, ForeColor = Color.Teal });
        Controls.Add(new Label { Text = "无需注册、无需 API Key。\n文字由这台电脑处理，模型下载完成后可离线使用。\n首次翻译需要加载模型，请稍等；闲置 5 分钟后释放模型内存。", Left = 22, Top = 65, Size = new Size(495, 80) });
        var auto = new CheckBox { Text = "选中文字后自动翻译（关闭后先显示“译”按钮）", Left = 22, Top = 160, Width = 490, Checked = config.AutoTranslate };
        Controls.Add(auto);
        var save = new Button { Text = "保存", Left = 402, Top = 226, Width = 112, Height = 34 }; Controls.Add(save);
        save.Click += (s,e) => { try { config.AutoTranslate = auto.Checked; config.Save(); DialogResult = DialogResult.OK; Close(); } catch { MessageBox.Show("设置保存失败，请将软件放到有写入权限的文件夹。"); } };
    }
    TextBox Field(string caption,string value,int ly,int ty,bool secret){ Controls.Add(new Label{ Text=caption, Left=22, Top=ly, Width=490 }); var t=new TextBox{ Text=value, Left=22, Top=ty, Width=492, UseSystemPasswordChar=secret}; Controls.Add(t); return t; }
}
public class Popup : Form {
    public RichTextBox Source, Target; public Label Status; public Button Run;
    public Action TranslateRequested; public Action<string,int,int> ChineseSelected; public Action<int,int> EnglishSelected;
    List<Span> spans=new List<Span>(); bool syncing;
    protected override bool ShowWithoutActivation { get { return true; } }
    public Popup(Action settings) {
        Text = "轻译"; ShowInTaskbar = false; TopMost = true; FormBorderStyle = FormBorderStyle.FixedToolWindow; ClientSize = new Size(500, 355); BackColor = Color.FromArgb(248, 250, 252); Font = new Font("Microsoft YaHei UI", 10); KeyPreview = true;
        Controls.Add(new Label { Text = "轻译  /  上下文翻译", Left = 18, Top = 14, Width = 285, ForeColor = Color.FromArgb(22, 82, 82) });
        var cfg = new Button { Text = "设置", Left = 418, Top = 9, Width = 65, Height = 29 }; cfg.Click += (s,e) => settings(); Controls.Add(cfg);
        Source = Box(46, 104); Target = Box(163, 116);
        Source.SelectionChanged += (s,e) => Highlight(false);
        Target.SelectionChanged += (s,e) => Highlight(true);
        Target.MouseUp += (s, e) => { if (Target.SelectionLength > 0 && Target.SelectionLength <= 40 && ChineseSelected != null) ChineseSelected(Target.SelectedText, Target.SelectionStart, Target.SelectionLength); };
        Source.MouseUp += (s, e) => SelectEnglish();
        Source.KeyUp += (s, e) => { if (Source.SelectionLength > 0) SelectEnglish(); };
        Status = new Label { Left = 18, Top = 291, Size = new Size(362, 54), ForeColor = Color.DimGray }; Controls.Add(Status);
        Run = new Button { Text = "翻译", Left = 406, Top = 300, Size = new Size(78, 32) }; Run.Click += (s,e) => { if (TranslateRequested != null) TranslateRequested(); }; Controls.Add(Run);
        KeyDown += (s,e) => { if (e.KeyCode == Keys.Escape) Hide(); };
        FormClosing += (s,e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
    }
    RichTextBox Box(int top,int height) { var t=new RichTextBox{Left=18,Top=top,Width=466,Height=height,ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=Color.White,Font=new Font("Microsoft YaHei UI",11),HideSelection=false,DetectUrls=false}; Controls.Add(t); return t; }
    void SelectEnglish() {
        if (syncing || EnglishSelected == null || Target.TextLength == 0) return;
        int start = Source.SelectionStart, length = Source.SelectionLength;
        if (length == 0) { int a = start; while (a > 0 && (char.IsLetter(Source.Text[a - 1]) || Source.Text[a - 1] == '-')) a--; int b = start; while (b < Source.TextLength && (char.IsLetter(Source.Text[b]) || Source.Text[b] == '-')) b++; start = a; length = b - a; }
        while (length > 0 && char.IsWhiteSpace(Source.Text[start])) { start++; length--; }
        while (length > 0 && char.IsWhiteSpace(Source.Text[start + length - 1])) length--;
        if (length == 0 || length > 100) return;
        Source.Select(start, length); EnglishSelected(start, length);
    }
    public void Exact(Span p) {
        syncing = true;
        try { Source.SelectAll(); Source.SelectionBackColor = Color.White; Target.SelectAll(); Target.SelectionBackColor = Color.White; Source.Select(p.S, p.SL); Source.SelectionBackColor = Color.FromArgb(184, 231, 220); Target.Select(p.T, p.TL); Target.SelectionBackColor = Color.FromArgb(184, 231, 220); Target.ScrollToCaret(); Status.Text = Source.SelectedText + " ↔ " + Target.SelectedText; spans.Add(p); }
        finally { syncing = false; }
    }
    public void Reset(string text) { syncing = true; spans.Clear(); Source.Text = text; Target.Text = ""; Status.Text = "选中中文或英文，查看对应词语。"; Run.Enabled = true; syncing = false; }
    public void Render(Answer answer) {
        syncing = true; Target.Text = answer.translation; spans = Engine.Align(Source.Text, answer); syncing = false;
        Status.Text = spans.Count == 0 ? "翻译完成；未获得有效的词语对应关系。" : "划选中文或点词语，可反查英文。对应关系由模型推断。";
        if (!string.IsNullOrWhiteSpace(answer.note)) Status.Text = answer.note;
        Run.Enabled = true;
    }
    public void Refine(string english, int targetStart, int targetLength) {
        syncing = true;
        try {
            Source.SelectAll(); Source.SelectionBackColor = Color.White; Target.SelectAll(); Target.SelectionBackColor = Color.White;
            int index = 0;
            while (index < Source.TextLength) {
                int found = Source.Text.IndexOf(english, index, StringComparison.OrdinalIgnoreCase);
                if (found < 0) break;
                Source.Select(found, english.Length); Source.SelectionBackColor = Color.FromArgb(184, 231, 220);
                index = found + english.Length;
            }
            Source.Select(0, 0);
            Target.Select(targetStart, targetLength); Target.SelectionBackColor = Color.FromArgb(184, 231, 220);
            Status.Text = Target.SelectedText + " ↔ " + english + "（模型对应）";
        } finally { syncing = false; }
    }
    void Highlight(bool chinese) {
        if (syncing || spans.Count == 0) return;
        syncing = true;
        try {
            var box = chinese ? Target : Source;
            int protectedStart = box.SelectionStart, protectedLength = box.SelectionLength, a = Source.SelectionStart, b = Source.SelectionLength, c = Target.SelectionStart, d = Target.SelectionLength;
            Source.SelectAll(); Source.SelectionBackColor = Color.White; Target.SelectAll(); Target.SelectionBackColor = Color.White;
            foreach (var p in spans) {
                int x = chinese ? p.T : p.S, len = chinese ? p.TL : p.SL;
                if (protectedLength > 0 && x >= protectedStart && x + len <= protectedStart + protectedLength) {
                    Source.Select(p.S, p.SL); Source.SelectionBackColor = Color.FromArgb(184, 231, 220); Target.Select(p.T, p.TL); Target.SelectionBackColor = Color.FromArgb(184, 231, 220);
                }
            }
            Source.Select(a, b); Target.Select(c, d);
        } finally { syncing = false; }
    }
    public void Place(Point point) { var area = Screen.FromPoint(point).WorkingArea; Location = new Point(Math.Max(area.Left, Math.Min(point.X + 14, area.Right - Width)), Math.Max(area.Top, Math.Min(point.Y + 20, area.Bottom - Height))); }
}
public class Bubble : Form {
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x08000000; return p; } }
    public Bubble(Action click) {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; Size = new Size(42, 36);
        var b = new Button { Text = "译", Dock = DockStyle.Fill, BackColor = Color.FromArgb(22, 105, 93), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; Controls.Add(b); b.Click += (s,e)=>click();
    }
}
}
