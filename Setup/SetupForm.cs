/*
 * Runs a one-window installer in which a single async Install pass does all the work, reporting to
 * a status label and a 0–100 progress bar. The pass copies the app files, then fetches,
 * hash-checks and unpacks a runtime archive, unless a marker file shows this was already done. It
 * then starts the runtime as a hidden loopback-only server, streams a model pull through its HTTP
 * API and launches the installed app. The busy flag and the cancellation source are shared with
 * the close handler, so closing the window mid-run cancels the pass instead of quitting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Windows.Forms;
using System.Drawing;
using System.Net;

/// <summary>
/// The form holds all installer state; Main is the entry point, and the install runs on the UI
/// thread with heavy steps moved to Task.Run.
/// </summary>
internal class SetupForm : Form
{
    const string Model = "qwen3:4b-instruct-2507-q4_K_M";
    const string ArchiveUrl = "https://github.com/ollama/ollama/releases/download/v0.33.3/ollama-windows-amd64.zip";
    /// <summary>
    /// Expected SHA-256 of the archive as hex; it is compared case-insensitively and also written
    /// into the ready marker.
    /// </summary>
    const string ArchiveHash = "52cb36a62e7e501f61514f60212dec7117b6c098811357585e02fffe32d2fcd7";
    Label status; ProgressBar progress; Button start; TextBox folder;
    /// <summary>
    /// cancel is recreated on every Install call; engine holds the spawned server so StopEngine can
    /// kill it on any exit path.
    /// </summary>
    CancellationTokenSource cancel; Process engine; bool busy;

    public SetupForm()
    {
        Text = "轻译离线版 0.7 · 安装"; ClientSize = new Size(580,340); Font=new Font("Microsoft YaHei UI",10); StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false;
        // If icon extraction fails, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        Controls.Add(new Label{Text="把轻译装好，开始本地翻译。",Font=new Font(Font.FontFamily,17,FontStyle.Bold),Left=24,Top=22,Width=535,Height=40});
        Controls.Add(new Label{Text="首次联网下载官方 Ollama 组件与 Qwen 模型（合计约 4 GB）。\r\n建议 16 GB 内存，预留 10 GB 空间。无需注册或 API Key。",Left=24,Top=77,Width=535,Height=53});
        folder=new TextBox{Left=24,Top=143,Width=430,Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"QingyiTranslator")};
        Controls.Add(folder);
        var choose=new Button{Text="位置…",Left=466,Top=141,Width=86,Height=29};
        // Clicks are ignored while an install runs, and the fixed subfolder name is always
        // appended to the chosen folder.
        choose.Click += (s,e)=>{ if(busy)return; using(var d=new FolderBrowserDialog{Description="选择轻译安装位置"}) if(d.ShowDialog()==DialogResult.OK) folder.Text=Path.Combine(d.SelectedPath,"QingyiTranslator"); };
        Controls.Add(choose);
        status=new Label{Text="安装期间请保持网络连接。不会设置开机自启。",Left=24,Top=193,Width=532,Height=43};
        Controls.Add(status);
        progress=new ProgressBar{Left=24,Top=242,Width=532,Height=12}; Controls.Add(progress);
        start=new Button{Text="安装并启动",Left=406,Top=275,Width=150,Height=39};
        start.Click += async (s,e)=>await Install();
        Controls.Add(start);
        // While busy, the close is refused and the token is cancelled, so Install unwinds through
        // its catch block; the user then has to close the window again.
        FormClosing += (s,e)=>{ if(busy){ e.Cancel=true; cancel.Cancel(); status.Text="正在停止…可在稍后重新安装。"; } };
    }
    void Report(string text,int value)
    {
        // Values are clamped to 0..100 because ProgressBar.Value throws outside its range; forcing
        // Continuous style keeps the bar filled as a bar.
        status.Text=text; progress.Style=ProgressBarStyle.Continuous; progress.Value=Math.Max(0,Math.Min(100,value));
    }
    /// <summary>
    /// Returns false for a missing file; otherwise it hashes the whole file and compares the
    /// dash-free hex with ArchiveHash.
    /// </summary>
    static bool ValidArchive(string path)
    {
        if(!File.Exists(path)) return false;
        using (var input = File.OpenRead(path))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").Equals(ArchiveHash,StringComparison.OrdinalIgnoreCase);
    }

    async Task Install()
    {
        CancellationToken token;
        // Disabling the button and folder box prevents a second, overlapping Install and path
        // changes mid-run.
        busy=true; start.Enabled=false; folder.Enabled=false; cancel=new CancellationTokenSource(); token=cancel.Token;
        try
        {
            if(!Environment.Is64BitOperatingSystem) throw new Exception("当前版本需要 64 位 Windows。");
            // Invalid folder text throws here, and the catch block shows that error as the status
            // message.
            string installDir=Path.GetFullPath(folder.Text);
            string exe=Path.Combine(installDir,"LightTranslate.exe");
            string runtime=Path.Combine(installDir,"runtime");
            string archive=Path.Combine(installDir,"ollama-download.zip");
            Directory.CreateDirectory(installDir);
            var drive=new DriveInfo(Path.GetPathRoot(installDir));
            // The check needs 10 GiB free (10737418240 bytes) on the drive holding the install
            // folder.
            if(drive.AvailableFreeSpace<10L*1024*1024*1024) throw new Exception("请预留至少 10 GB 磁盘空间，或换一个安装位置。");
            foreach(var process in Process.GetProcessesByName("LightTranslate")) {
                // A Win32Exception from MainModule, such as access denied, is swallowed and that
                // process is skipped; the InvalidOperationException is not caught here, so a
                // running copy at this exact path aborts the install.
                try { if(process.MainModule.FileName.Equals(exe,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("轻译正在运行，请先从托盘退出后安装。"); }
                catch(Win32Exception) {}
            }

            string source=AppDomain.CurrentDomain.BaseDirectory;
            foreach(string name in new[]{"LightTranslate.exe","轻译.ico","使用说明.txt","第三方组件说明.txt"}) {
                string from=Path.Combine(source,name);
                if(!File.Exists(from)) throw new Exception("请先完整解压下载包，再运行安装程序。");
                // Copying is skipped when the installer runs from the install folder itself, since
                // a file cannot be copied onto itself.
                if(!from.Equals(Path.Combine(installDir,name),StringComparison.OrdinalIgnoreCase)) File.Copy(from,Path.Combine(installDir,name),true);
            }
            // The marker exists only after a full extraction, so later runs skip the download and
            // unpack.
            string ready=Path.Combine(runtime,".qingyi-v0.33.3-ready");
            if(!File.Exists(ready))
            {
                Report("正在检查运行组件…",0);
                // An archive left by an earlier run that still matches the hash is reused without
                // downloading it again.
                if(!await Task.Run(()=>ValidArchive(archive)))
                {
                    using(var http=new HttpClient()) {
                        http.Timeout=TimeSpan.FromHours(2);
                        // Reading headers first streams the body to disk instead of buffering it
                        // in memory; the two-hour timeout covers the whole transfer.
                        using(var response=await http.GetAsync(ArchiveUrl,HttpCompletionOption.ResponseHeadersRead,token))
                        {
                            response.EnsureSuccessStatusCode();
                            // The fallback total is used only for progress text when the server
                            // sends no Content-Length.
                            long total=response.Content.Headers.ContentLength ?? 1469175900;
                            long have=0;
                            using(var input=await response.Content.ReadAsStreamAsync())
                            using(var output=File.Create(archive))
                            {
                                var buffer=new byte[1024*1024]; int read;
                                while((read=await input.ReadAsync(buffer,0,buffer.Length,token))>0)
                                {
                                    await output.WriteAsync(buffer,0,read,token);
                                    // Download fills 0–45%: for example, 500 MB of 1000 MB gives
                                    // 524288000*45/1048576000 = 22.
                                    have+=read; Report("下载官方运行组件："+have/1048576+" / "+total/1048576+" MB",(int)(have*45/total));
                                }
                            }
                        }
                    }
                    Report("正在校验下载文件…",45);
                    // On a mismatch the bad file stays, and the next run re-hashes it, fails, and
                    // overwrites it, because File.Create truncates.
                    if(!await Task.Run(()=>ValidArchive(archive)))
                        throw new Exception("下载文件校验不匹配，请重新安装。");
                }
                Report("正在解压运行组件…",46);
                await Task.Run(()=>{
                    using(var zip=ZipFile.OpenRead(archive))
                        foreach(var entry in zip.Entries)
                        {
                            token.ThrowIfCancellationRequested();
                            // Each resolved target must lie under the runtime folder plus a
                            // separator; an entry such as "../x" resolves outside it and aborts
                            // extraction.
                            string target=Path.GetFullPath(Path.Combine(runtime,entry.FullName));
                            string prefix=Path.GetFullPath(runtime)+Path.DirectorySeparatorChar;
                            if(!target.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) throw new Exception("无效压缩路径");
                            // Directory entries have an empty Name and only create folders.
                            if(String.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(target);
                            else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target,true); }
                        }
                });
                // The marker is written after every entry is extracted, so an interrupted
                // extraction reruns in full next time.
                File.WriteAllText(ready,ArchiveHash); File.Delete(archive);
            }
            token.ThrowIfCancellationRequested();
            Report("启动安装用的本机引擎…",48);
            // UseShellExecute must be false for the EnvironmentVariables below to reach the child
            // process.
            var info=new ProcessStartInfo(Path.Combine(runtime,"ollama.exe"),"serve"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=installDir};
            info.EnvironmentVariables["OLLAMA_HOST"]="127.0.0.1:11436";
            info.EnvironmentVariables["OLLAMA_MODELS"]=Path.Combine(installDir,"models");
            info.EnvironmentVariables["OLLAMA_NO_CLOUD"]="1";
            // UseProxy is false so loopback calls never go through a system proxy.
            using(var noProxyHandler=new HttpClientHandler{UseProxy=false})
            using(var api=new HttpClient(noProxyHandler))
            {
                api.Timeout=TimeSpan.FromHours(2);
                bool occupied=false;
                // check shares the handler with disposeHandler false, so disposing check leaves
                // api usable; a refused connection or the one-second timeout counts as a free port
                // unless the user cancelled.
                try { using(var check=new HttpClient(noProxyHandler,false)){ check.Timeout=TimeSpan.FromSeconds(1); using(var version=await check.GetAsync("http://127.0.0.1:11436/api/version",token)) occupied=version.IsSuccessStatusCode; } }
                catch(HttpRequestException) {}
                catch(TaskCanceledException) { token.ThrowIfCancellationRequested(); }
                if(occupied) throw new Exception("安装端口正在使用，请关闭其他轻译安装窗口后重试。");
                engine=Process.Start(info); bool serving=false;
                // Polls up to 60 times with 500 ms pauses, about 30 s plus request time, and fails
                // early if the server process exits.
                for(int i=0;i<60;i++)
                {
                    token.ThrowIfCancellationRequested();
                    if(engine.HasExited) throw new Exception("本机引擎未能启动，请检查系统是否为 Windows 10/11。");
                    // Connection refusals while the server is still starting are ignored and
                    // retried.
                    try { using(var r=await api.GetAsync("http://127.0.0.1:11436/api/version",token)) if(r.IsSuccessStatusCode){serving=true;break;} }
                    catch(HttpRequestException) {}
                    await Task.Delay(500,token);
                }
                if(!serving) throw new Exception("引擎启动超时，请重试。");
                var requestPull=new HttpRequestMessage(HttpMethod.Post,"http://127.0.0.1:11436/api/pull");
                requestPull.Content=new StringContent(new JavaScriptSerializer().Serialize(new{model=Model,stream=true}),Encoding.UTF8,"application/json");
                using(requestPull)
                using(var response=await api.SendAsync(requestPull,HttpCompletionOption.ResponseHeadersRead,token))
                {
                    response.EnsureSuccessStatusCode();
                    bool success=false;
                    using(var input=await response.Content.ReadAsStreamAsync())
                    using(var reader=new StreamReader(input))
                    using(token.Register(()=>input.Dispose()))
                    {
                        string line;
                        while((line=await reader.ReadLineAsync())!=null)
                        {
                            token.ThrowIfCancellationRequested();
                            // The pull response is one JSON object per line; any object with an
                            // error key aborts the install.
                            var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(line);
                            if(data.ContainsKey("error")) throw new Exception("模型下载失败，请检查网络后重试。");
                            string state=data.ContainsKey("status") ? Convert.ToString(data["status"]) : "";
                            if(state=="success") success=true;
                            if(data.ContainsKey("total") && data.ContainsKey("completed")) {
                                double total=Convert.ToDouble(data["total"]), have=Convert.ToDouble(data["completed"]);
                                // Model progress fills 50–98%: 1 GB of 2 GB gives 50+24 = 74;
                                // Math.Max guards against a zero total.
                                Report("下载本地模型："+(int)(have/1048576.0)+" / "+(int)(total/1048576.0)+" MB",50+(int)(have*48/Math.Max(1,total)));
                            } else Report("准备本地模型："+state,50);
                        }
                    }
                    // The stream can end without a success status, so a missing flag counts as
                    // failure.
                    if(!success) throw new Exception("模型未下载完成，请重试。已下载部分会继续使用。");
                }
            }
            // The server was started only for setup, so it is stopped before the app launches.
            StopEngine(); Report("安装完成，正在启动轻译。",100);
            string shortcutNote = InstallerShortcuts.CreateUserLinks("轻译", exe);
            // A non-empty note from shortcut creation is shown together with the install path.
            if(shortcutNote.Length>0) MessageBox.Show("程序已安装。"+shortcutNote+" 安装位置："+installDir,"轻译安装");
            // busy is cleared before Close so the FormClosing handler does not veto the close.
            var launch=new ProcessStartInfo(exe){UseShellExecute=true}; Process.Start(launch); busy=false; Close();
        }
        catch(Exception error) { StopEngine(); status.Text=cancel.IsCancellationRequested ? "已停止。再次点击安装可重试。" : "安装未完成："+error.Message; progress.Value=0; }
        finally { busy=false; start.Enabled=true; folder.Enabled=true; }
    }
    /// <summary>
    /// Kills the server only if it was started and still runs; exceptions are swallowed so both the
    /// success path and the catch block can call it.
    /// </summary>
    void StopEngine()
    {
        try { if(engine!=null && !engine.HasExited) engine.Kill(); } catch {}
    }
    [STAThread]
    static void Main()
    {
        // .NET Framework 4.5 does not enable TLS 1.2 by default, so it is forced here for the
        // HTTPS download.
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new SetupForm());
    }
}
