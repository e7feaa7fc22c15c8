using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

class SetupForm : Form
{
    const string Model = "qwen3:4b-instruct-2507-q4_K_M";
    const string ArchiveUrl = "https://github.com/ollama/ollama/releases/download/v0.33.3/ollama-windows-amd64.zip";
    const string ArchiveHash = "52cb36a62e7e501f61514f60212dec7117b6c098811357585e02fffe32d2fcd7";
    private Label status;
    private ProgressBar progress;
    private Button start;
    private TextBox folder;
    private CancellationTokenSource cancel;
    private Process engine;
    private bool busy;

    public SetupForm()
    {
        Text = "轻译 · 首次安装";
        ClientSize = new Size(580, 340);
        Font = new Font("Microsoft YaHei UI", 10);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        Controls.Add(new Label { Text = "把轻译装好，开始本地翻译。", Font = new Font(Font.FontFamily, 17, FontStyle.Bold), Left = 24, Top = 22, Width = 535, Height = 40 });
        Controls.Add(new Label { Text = "首次联网下载官方 Ollama 组件与 Qwen 模型（合计约 4 GB）。\n建议 16 GB 内存，预留 10 GB 空间。无需注册或 API Key。", Left = 24, Top = 77, Width = 535, Height = 53 });
        folder = new TextBox { Left = 24, Top = 143, Width = 430, Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QingyiTranslator") };
        Controls.Add(folder);
        var browse = new Button { Text = "位置…", Left = 466, Top = 141, Width = 86, Height = 29 };
        Controls.Add(browse);
        browse.Click += delegate { if (busy) return; using (var dialog = new FolderBrowserDialog { Description = "选择轻译安装位置" })
            if (dialog.ShowDialog() == DialogResult.OK) folder.Text = Path.Combine(dialog.SelectedPath, "QingyiTranslator"); };
        status = new Label { Text = "安装期间请保持网络连接。不会设置开机自启。", Left = 24, Top = 193, Width = 532, Height = 43 };
        Controls.Add(status);
        progress = new ProgressBar { Left = 24, Top = 242, Width = 532, Height = 12 };
        Controls.Add(progress);
        start = new Button { Text = "安装并启动", Left = 406, Top = 275, Width = 150, Height = 39 };
        Controls.Add(start);
        start.Click += async delegate { await Install(); };
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!busy) return; e.Cancel = true; cancel.Cancel(); status.Text = "正在停止…可在稍后重新安装。"; };
    }

    private void Report(string text, int value)
    {
        status.Text = text;
        progress.Style = ProgressBarStyle.Continuous;
        progress.Value = Math.Max(0, Math.Min(100, value));
    }

    private static bool ValidArchive(string path)
    {
        if (!File.Exists(path)) return false;
        using (var stream = File.OpenRead(path))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").Equals(ArchiveHash, StringComparison.OrdinalIgnoreCase);
    }

    private async Task Install()
    {
        var token = (cancel = new CancellationTokenSource()).Token;
        busy = true;
        start.Enabled = false;
        folder.Enabled = false;
        try
        {
            if (!Environment.Is64BitOperatingSystem) throw new Exception("当前版本需要 64 位 Windows。");
            var target = Path.GetFullPath(folder.Text);
            var app = Path.Combine(target, "LightTranslate.exe");
            Directory.CreateDirectory(target);

            var freeSpace = new DriveInfo(Path.GetPathRoot(target)).AvailableFreeSpace;
            if (freeSpace < 10L * 1024 * 1024 * 1024) throw new Exception("请预留至少 10 GB 磁盘空间，或换一个安装位置。");
            foreach (var running in Process.GetProcessesByName("LightTranslate"))
            {
                try { if (running.MainModule.FileName.Equals(app, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("轻译正在运行，请先从托盘退出后安装。"); }
                catch (System.ComponentModel.Win32Exception) { }
            }
            var source = AppDomain.CurrentDomain.BaseDirectory;
            var files = new[] { "LightTranslate.exe", "轻译.ico", "使用说明.txt", "第三方组件说明.txt" };
            foreach (var file in files)
            {
                var from = Path.Combine(source, file);
                if (!File.Exists(from)) throw new Exception("请先完整解压下载包，再运行安装程序。");
                if (!from.Equals(Path.Combine(target, file), StringComparison.OrdinalIgnoreCase)) File.Copy(from, Path.Combine(target, file), true);
            }
            var runtime = Path.Combine(target, "runtime");
            var marker = Path.Combine(runtime, ".qingyi-v0.33.3-ready");
            var archive = Path.Combine(target, "ollama-download.zip");
            if (!File.Exists(marker))
            {
                Report("正在检查运行组件…", 0);
                if (!await Task.Run(() => ValidArchive(archive)))
                {
                    using (var http = new HttpClient())
                    {
                        http.Timeout = TimeSpan.FromHours(2);
                        using (var response = await http.GetAsync(ArchiveUrl, HttpCompletionOption.ResponseHeadersRead, token))
                        {
                            response.EnsureSuccessStatusCode();
                            var length = response.Content.Headers.ContentLength ?? 1469175900L;
                            long received = 0;
                            using (var input = await response.Content.ReadAsStreamAsync())
                            using (var output = File.Create(archive))
                            {
                                var buffer = new byte[1048576];
                                int read;
                                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                                {
                                    await output.WriteAsync(buffer, 0, read, token);
                                    received += read;
                                    Report("下载官方运行组件：" + received / 1048576 + " / " + length / 1048576 + " MB", (int)(received * 45 / length));
                                }
                            }
                        }
                    }
                    Report("正在校验下载文件…", 45);
                    if (!await Task.Run(() => ValidArchive(archive))) throw new Exception("下载文件校验不匹配，请重新安装。");
                }
                Report("正在解压运行组件…", 46);
                await Task.Run(() =>
                {
                    using (var zip = ZipFile.OpenRead(archive)) foreach (var entry in zip.Entries)
                    {
                        token.ThrowIfCancellationRequested();
                        var destination = Path.GetFullPath(Path.Combine(runtime, entry.FullName));
                        if (!destination.StartsWith(Path.GetFullPath(runtime) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("无效压缩路径");
                        if (entry.Name.Length == 0) Directory.CreateDirectory(destination);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); entry.ExtractToFile(destination, true); }
                    }
                });
                File.WriteAllText(marker, ArchiveHash);
                File.Delete(archive);
            }
            token.ThrowIfCancellationRequested();
            Report("启动安装用的本机引擎…", 48);
            var serverStart = new ProcessStartInfo(Path.Combine(runtime, "ollama.exe"), "serve") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = target };
            serverStart.EnvironmentVariables["OLLAMA_HOST"] = "127.0.0.1:11436";
            serverStart.EnvironmentVariables["OLLAMA_MODELS"] = Path.Combine(target, "models");
            serverStart.EnvironmentVariables["OLLAMA_NO_CLOUD"] = "1";
            using (var proxyless = new HttpClientHandler { UseProxy = false })
            using (var client = new HttpClient(proxyless))
            {
                client.Timeout = TimeSpan.FromHours(2);
                var existing = false;
                try { using (var localClient = new HttpClient(proxyless, false)) { localClient.Timeout = TimeSpan.FromSeconds(1); using (var response = await localClient.GetAsync("http://127.0.0.1:11436/api/version", token)) existing = response.IsSuccessStatusCode; } }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) { token.ThrowIfCancellationRequested(); }
                if (existing) throw new Exception("安装端口正在使用，请关闭其他轻译安装窗口后重试。");
                engine = Process.Start(serverStart);
                var ready = false;
                for (var i = 0; i < 60; i++)
                {
                    token.ThrowIfCancellationRequested();
                    if (engine.HasExited) throw new Exception("本机引擎未能启动，请检查系统是否为 Windows 10/11。");
                    try { using (var response = await client.GetAsync("http://127.0.0.1:11436/api/version", token)) if (response.IsSuccessStatusCode) { ready = true; break; } }
                    catch (HttpRequestException) { }
                    await Task.Delay(500, token);
                }
                if (!ready) throw new Exception("引擎启动超时，请重试。");
                using (var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:11436/api/pull") { Content = new StringContent(new JavaScriptSerializer().Serialize(new { name = Model, stream = true }), Encoding.UTF8, "application/json") })
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    var success = false;
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var reader = new StreamReader(input))
                    using (token.Register(() => input.Dispose()))
                    {
                        string rawLine;
                        while ((rawLine = await reader.ReadLineAsync()) != null)
                        {
                            token.ThrowIfCancellationRequested();
                            var item = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(rawLine);
                            if (item.ContainsKey("error")) throw new Exception("模型下载失败，请检查网络后重试。");
                            var phase = item.ContainsKey("status") ? Convert.ToString(item["status"]) : "";
                            if (phase == "success") success = true;
                            if (item.ContainsKey("total") && item.ContainsKey("completed"))
                            {
                                var total = Convert.ToDouble(item["total"]);
                                var done = Convert.ToDouble(item["completed"]);
                                Report("下载本地模型：" + (int)(done / 1048576) + " / " + (int)(total / 1048576) + " MB", 50 + (int)(done * 48 / Math.Max(1, total)));
                            }
                            else Report("准备本地模型：" + phase, 50);
                        }
                    }
                    if (!success) throw new Exception("模型未下载完成，请重试。已下载部分会继续使用。");
                }
            }
            StopEngine();
            Report("安装完成，正在启动轻译。", 100);
            try
            {
                var shell = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shellObject = Activator.CreateInstance(shell);
                dynamic link = shellObject.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "轻译.lnk"));
                link.TargetPath = app;
                link.WorkingDirectory = target;
                link.IconLocation = app + ",0";
                link.Save();
            }
            catch { }
            Process.Start(new ProcessStartInfo(app) { UseShellExecute = true });
            busy = false;
            Close();
        }
        catch (Exception exception)
        {
            StopEngine();
            status.Text = cancel.IsCancellationRequested ? "已停止。再次点击安装可重试。" : "安装未完成：" + exception.Message;
            progress.Value = 0;
        }
        finally
        {
            busy = false;
            start.Enabled = true;
            folder.Enabled = true;
        }
    }

    private void StopEngine()
    {
        try { if (engine != null && !engine.HasExited) engine.Kill(); } catch { }
    }

    [STAThread]
    static void Main()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }
}
