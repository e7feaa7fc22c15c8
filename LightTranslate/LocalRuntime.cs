using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LightTranslate
{
    public static class LocalRuntime
    {
        /// <summary>
        /// Lets only one Ensure run at a time, so concurrent callers cannot launch two servers. A
        /// cancelled wait throws before the try, so a slot that was never taken is never released.
        /// </summary>
        private static SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private static Process owned;

        public static async Task Ensure(CancellationToken token)
        {
            await gate.WaitAsync(token);
            try
            {
                if (await Ready()) return;
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                var exe = Path.Combine(dir, "runtime", "ollama.exe");
                if (!File.Exists(exe)) throw new Exception("本机翻译组件缺失，请恢复轻译目录中的 runtime 文件夹。");
                var psi = new ProcessStartInfo(exe, "serve") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = dir };
                psi.EnvironmentVariables["OLLAMA_HOST"] = "127.0.0.1:11435";
                psi.EnvironmentVariables["OLLAMA_MODELS"] = Path.Combine(dir, "models");
                psi.EnvironmentVariables["OLLAMA_NO_CLOUD"] = "1";
                psi.EnvironmentVariables["OLLAMA_MAX_LOADED_MODELS"] = "1";
                psi.EnvironmentVariables["OLLAMA_NUM_PARALLEL"] = "1";
                // A process started by an earlier call that is still running is reused rather than
                // started a second time.
                if (owned == null || owned.HasExited) owned = Process.Start(psi);
                // Sixty polls 500 ms apart give at least 30 seconds, and more when probes run into
                // their one-second timeout.
                for (int i = 0; i < 60; i++)
                {
                    token.ThrowIfCancellationRequested();
                    if (await Ready()) return;
                    await Task.Delay(500, token);
                }
                throw new Exception("本机翻译引擎启动超时，请关闭轻译后重新打开。");
            }
            finally { gate.Release(); }
        }

        private static async Task<bool> Ready()
        {
            try
            {
                using (var handler = new HttpClientHandler { UseProxy = false })
                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(1);
                    using (var response = await client.GetAsync("http://127.0.0.1:11435/api/version"))
                        return response.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        public static void Stop()
        {
            try { if (owned != null && !owned.HasExited) { owned.Kill(); owned.WaitForExit(); } } catch { }
        }
    }
}
