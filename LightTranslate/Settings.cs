/*
 * Shows a fixed-size dialog whose two checkboxes start from the given Config and are copied back
 * only when Save is clicked, after which Config.Save runs and the dialog closes with OK. The
 * excluded-apps button passes config.ExcludedApps to AppFilter.Edit and saves at once when that
 * returns true. Any save failure shows a notice and keeps the dialog open.
 */
using System; using System.Windows.Forms; using System.Drawing; using System.IO;
namespace LightTranslate {
public class Settings : Form {
    public Settings(Config config) {
        Text = "轻译离线版 0.7 · 设置"; ClientSize = new Size(540, 318); Font = new Font(Ui.FontName, 10F);
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        Controls.Add(new Label { Text="本机翻译已配置  ·  Qwen3 4B", Left=22, Top=22, Width=490, Height=30, ForeColor=Color.Teal });
        Controls.Add(new Label { Text="无需注册、无需 API Key。\n文字由这台电脑处理，模型下载完成后可离线使用。\n首次翻译需要加载模型，请稍等；闲置 5 分钟后释放模型内存。", Left=22, Top=65, Size=new Size(495,80) });
        CheckBox auto = new CheckBox { Text="选中文字后自动翻译（关闭后先显示“译”按钮）", Left=22, Top=160, Width=490, Checked=config.AutoTranslate };
        Controls.Add(auto);
        CheckBox updates = new CheckBox { Text="启动时检查新版本（只读取官网版本号，不发送文字）", Left=22, Top=196, Width=490, Checked=config.CheckUpdates };
        Controls.Add(updates);
        Button apps = new Button { Text="不取词的应用…", Left=22, Top=260, Width=160, Height=34 };
        // This save happens on its own, so a list change persists even if the dialog is then
        // closed without Save.
        Controls.Add(apps); apps.Click += delegate { try { if(AppFilter.Edit(this, config.ExcludedApps, null)) config.Save(); } catch { MessageBox.Show("设置保存失败，请将软件放到有写入权限的文件夹。"); } };
        Button save = new Button { Text="保存", Left=402, Top=260, Width=112, Height=34 };
        Controls.Add(save); save.Click += delegate {
            // The values are assigned before Save, so if Save throws, the in-memory config already
            // holds them while the dialog stays open.
            try { config.AutoTranslate=auto.Checked; config.CheckUpdates=updates.Checked; config.Save(); DialogResult=DialogResult.OK; Close(); }
            catch { MessageBox.Show("设置保存失败，请将软件放到有写入权限的文件夹。"); }
        };
    }
    /// <summary>
    /// Adds a caption label at ly and a text box at ty; secret masks typed characters.
    /// </summary>
    TextBox Field(string caption, string value, int ly, int ty, bool secret) { Controls.Add(new Label { Text=caption, Left=22, Top=ly, Width=490 }); TextBox t=new TextBox { Text=value, Left=22, Top=ty, Width=492, UseSystemPasswordChar=secret }; Controls.Add(t); return t; }
}
public class Bubble : Form {
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x08000000; return p; } }
    public Bubble(Action click) {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual; Size = new Size(42, 36);
        var b = new Button { Text = "译", Dock = DockStyle.Fill, BackColor = Color.FromArgb(22, 105, 93), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; Controls.Add(b); b.Click += (s,e)=>click();
    }
}
}
