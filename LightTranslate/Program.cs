/*
 * Starts the tray translator, or one of four test modes chosen by the first command-line argument.
 * Test modes skip the single-instance lock. When a test throws, it writes the exception to a file
 * beside the executable and sets exit code 1. The integration test calls the local model through
 * Engine and saves the answers to a JSON file. The precision test needs that file, and the
 * self-test uses it when present, so the integration test must run first. A normal start takes a
 * named mutex so only one instance runs per session, then hands control to App.
 */
using System;
using System.Collections.Generic;
using System.Windows.Automation;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Speech.Synthesis;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.IO;

namespace LightTranslate {
    public static class Program {
        /// <summary>
        /// Shared sample sentence. It holds "tangential" twice, once capitalised and once
        /// lowercase, and "continuous" twice, which lets the tests check that repeated words map to
        /// distinct Chinese spans.
        /// </summary>
        public const string Example =
            "Tangential component of the magnetic field intensity vector H is continuous, but " +
            "the tangential component of magnetic flux density vector B is not continuous across " +
            "a surface of discontinuity separating two conducting media";

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        [STAThread]
        public static void Main(string[] args) {
            // Only args[0] selects a mode, and each mode returns before the mutex below is taken,
            // so tests can run while the tray app is open.
            if (args.Length > 0 && args[0] == "--precision-test") {
                try { PrecisionTest(); }
                catch (Exception ex) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "precision-error.txt"), ex.ToString()); Environment.ExitCode = 1; }
                finally { LocalRuntime.Stop(); }
                return;
            }
            if (args.Length > 0 && args[0] == "--ui-preview") {
                try {
                    SetProcessDPIAware();
                    System.Windows.Forms.Application.EnableVisualStyles();
                    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                    // The optional second argument is the output folder; without it, output goes
                    // beside the executable.
                    UiPreview.Save(args.Length > 1 ? args[1] : AppDomain.CurrentDomain.BaseDirectory);
                }
                catch (Exception ex) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui-preview-error.txt"), ex.ToString()); Environment.ExitCode = 1; }
                return;
            }
            if (args.Length > 0 && args[0] == "--self-test") {
                try { SelfTest(); }
                catch (Exception ex) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt"), ex.ToString()); Environment.ExitCode = 1; }
                return;
            }
            if (args.Length > 0 && args[0] == "--integration-test") {
                try { IntegrationTest(); }
                catch (Exception ex) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integration-error.txt"), ex.ToString()); Environment.ExitCode = 1; }
                finally { LocalRuntime.Stop(); }
                return;
            }

            bool created;
            // The using block holds the mutex until Application.Run returns, so the lock lasts as
            // long as the tray app. created is false when another instance in the same session
            // already owns the name.
            using (new System.Threading.Mutex(true, @"Local\LightTranslate-202609", out created)) {
                if (!created) { MessageBox.Show("轻译已在运行，请在右下角托盘中打开。"); return; }
                SetProcessDPIAware();
                // Forces TLS 1.2 for outgoing HTTPS, which .NET Framework 4.5 does not turn on by
                // default.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                // Each flag is true only when args[0] is exactly the matching switch.
                System.Windows.Forms.Application.Run(
                    new App(args.Length > 0 && args[0] == "--demo", args.Length > 0 && args[0] == "--live-example"));
            }
        }

        /// <summary>
        /// Runs three real translations: the whole sentence, one word with that sentence as
        /// context, and an ambiguous word with its own context. Every answer needs at least one
        /// valid alignment. Single words must translate to at most 12 characters. For the whole
        /// sentence, Match must map the Chinese "切向" back to "Tangential".
        /// </summary>
        private static void IntegrationTest() {
            Selection[] samples = {
                new Selection { Text = Example, Context = Example },
                new Selection { Text = "Tangential", Context = Example },
                new Selection { Text = "bank", Context = "They sat on the bank of the river and watched the water flow." }
            };
            var measured = new List<object>();
            foreach (Selection work in samples) {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Blocks on the async call because this runs on the main thread with no message
                // loop.
                Answer answer = Engine.Translate(new Config(), work, CancellationToken.None, null).GetAwaiter().GetResult();
                List<Span> aligned = Engine.Align(work.Text, answer);
                if (aligned.Count == 0) throw new Exception("No valid alignments: " + work.Text);
                string precise = "";
                if (work.Text == Example) {
                    precise = Engine.Match(new Config(), work.Text, answer.translation, "切向", CancellationToken.None).GetAwaiter().GetResult();
                    if (!string.Equals(precise, "Tangential", StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Tangential refinement failed: " + precise);
                } else if (answer.translation.Length > 12) throw new Exception("Word translation too long");
                measured.Add(new {
                    seconds = stopwatch.Elapsed.TotalSeconds, source = work.Text, context = work.Context,
                    result = answer, validAlignments = aligned.Count, refinedTangential = precise
                });
                // The file is rewritten after every sample, so results gathered so far stay on
                // disk if a later sample throws.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "真实翻译测试.json"),
                    new JavaScriptSerializer().Serialize(measured), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Reuses the first saved answer from the integration test instead of calling the
        /// translator again. It asks MatchEnglish for the Chinese span of each listed word at its
        /// first position in the source. Each span must be at most 8 characters, and the fixed
        /// words must land on known Chinese text.
        /// </summary>
        private static void PrecisionTest() {
            var serializer = new JavaScriptSerializer();
            object[] saved = (object[])serializer.DeserializeObject(File.ReadAllText(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "真实翻译测试.json")));
            var firstSample = (Dictionary<string, object>)saved[0];
            Answer answer = serializer.Deserialize<Answer>(serializer.Serialize(firstSample["result"]));
            string source = (string)firstSample["source"];
            var cases = new List<object>();
            var matched = new List<Span>();
            string[] words = { "Tangential", "tangential", "component", "continuous" };
            foreach (string word in words) {
                // Ordinal search is case sensitive, so "Tangential" finds the opening word and
                // "tangential" finds the later lowercase one.
                int position = source.IndexOf(word, StringComparison.Ordinal);
                Span span = Engine.MatchEnglish(new Config(), source, answer.translation,
                    position, word.Length, CancellationToken.None).GetAwaiter().GetResult();
                if (span == null) throw new Exception("No match: " + word);
                string translated = answer.translation.Substring(span.T, span.TL);
                if (span.TL > 8) throw new Exception("Overly broad match: " + word + " -> " + translated);
                if (word.Equals("tangential", StringComparison.OrdinalIgnoreCase) && translated != "切向")
                    throw new Exception("Incorrect Tangential match");
                if (word == "component" && translated != "分量")
                    throw new Exception("Incorrect component match");
                // The sentence has two "continuous"; the first one must map to the first "连续" in
                // the translation, not a later one.
                if (word == "continuous" && span.T != answer.translation.IndexOf("连续"))
                    throw new Exception("Wrong continuous occurrence");
                matched.Add(span);
                cases.Add(new { english = word, chinese = translated, sourceStart = span.S, targetStart = span.T });
            }
            // matched[0] and matched[1] are the two tangential occurrences; equal target starts
            // would mean both collapsed onto one Chinese word.
            if (matched[0].T == matched[1].T) throw new Exception("Repeated word collapsed");

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            using (var popup = new Popup(delegate { })) {
                popup.Reset(source);
                popup.Render(answer);
                popup.Show();
                System.Windows.Forms.Application.DoEvents();
                // Selecting the first ten source characters, "Tangential", must not paint the
                // target with the highlight colour. Exact then selects the precise span found
                // above.
                popup.Source.Select(0, 10);
                if (popup.Target.SelectionBackColor == Popup.HighlightBack) throw new Exception("Broad match still highlighted");
                popup.Exact(matched[0]);
                if (popup.Target.SelectedText != "切向") throw new Exception("UI selection mismatch");
                // Captures the shown popup into a bitmap through PrintWindow so the result can be
                // inspected as a PNG.
                using (var bitmap = new Bitmap(popup.Width, popup.Height))
                using (var graphics = Graphics.FromImage(bitmap)) {
                    IntPtr dc = graphics.GetHdc();
                    try { PrintWindow(popup.Handle, dc, 2); }
                    finally { graphics.ReleaseHdc(dc); }
                    bitmap.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "精确选词效果.png"));
                }
                popup.Hide();
            }
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "精确选词测试.json"),
                serializer.Serialize(cases), Encoding.UTF8);
        }

        /// <summary>
        /// Checks alignment, span rejection, the default endpoint and popup highlighting without
        /// calling the model, then writes a pass report. A failed check throws, and Main writes the
        /// exception into the same report file instead.
        /// </summary>
        private static void SelfTest() {
            var result = new Answer {
                translation = "切向分量，切向磁场",
                alignments = new List<Pair> {
                    new Pair { source = "tangential", target = "切向" },
                    new Pair { source = "tangential", target = "切向", sourceOccurrence = 1, targetOccurrence = 1 },
                    new Pair { source = "missing", target = "切向" }
                }
            };
            // Trace: the second pair asks for occurrence 1 on both sides. The second "tangential"
            // starts at 22 in the source, and the second "切向" starts at 5 in the translation. The
            // "missing" pair has no source text and is dropped, leaving two spans.
            List<Span> spans = Engine.Align("tangential component, tangential field", result);
            if (spans.Count != 2 || spans[1].S != 22 || spans[1].T != 5) throw new Exception("alignment failed");
            // An empty search string and a negative third argument must both give -1.
            if (Engine.Occurrence("abc", "", 0) != -1 || Engine.Occurrence("abc", "a", -1) != -1)
                throw new Exception("invalid span accepted");
            Config config = new Config();
            // Fails unless the default endpoint is the loopback address.
            if (config.Endpoint != "http://127.0.0.1:11435/api/chat") throw new Exception("Nonlocal endpoint");
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            using (var popup = new Popup(delegate { })) {
                popup.Reset("Tangential component of the magnetic field intensity vector H is continuous.");
                popup.Render(new Answer { translation = "磁场强度矢量 H 的切向分量是连续的。",
                    alignments = new List<Pair> {
                        new Pair { source = "Tangential", target = "切向" },
                        new Pair { source = "component", target = "分量" },
                        new Pair { source = "magnetic field intensity", target = "磁场强度" },
                        new Pair { source = "vector", target = "矢量" },
                        new Pair { source = "H", target = "H" },
                        new Pair { source = "is continuous", target = "是连续的" }
                    }, note = "离线演示：选中“切向”查看 Tangential。" });
                // When the integration test's output exists, its real sentence and answer replace
                // the offline demo, so the preview shows real model output.
                string real = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "真实翻译测试.json");
                if (File.Exists(real)) {
                    var serializer = new JavaScriptSerializer();
                    object[] saved = (object[])serializer.DeserializeObject(File.ReadAllText(real));
                    var sample = (Dictionary<string, object>)saved[0];
                    popup.Reset((string)sample["source"]);
                    popup.Render(serializer.Deserialize<Answer>(serializer.Serialize(sample["result"])));
                }
                popup.Show();
                System.Windows.Forms.Application.DoEvents();
                // DoEvents lets pending messages run so the selection is in place before Refine.
                // Refine must then paint the selected Chinese with HighlightBack.
                popup.Target.Select(popup.Target.Text.IndexOf("切向"), 2);
                System.Windows.Forms.Application.DoEvents();
                popup.Refine("Tangential", popup.Target.Text.IndexOf("切向"), 2);
                if (popup.Target.SelectionBackColor != Popup.HighlightBack) throw new Exception("Chinese selection highlight failed");
                using (Bitmap bitmap = new Bitmap(popup.Width, popup.Height))
                using (Graphics graphics = Graphics.FromImage(bitmap)) {
                    IntPtr dc = graphics.GetHdc();
                    try { PrintWindow(popup.Handle, dc, 2); }
                    finally { graphics.ReleaseHdc(dc); }
                    bitmap.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview.png"));
                }
                popup.Hide();
            }
            // The report names what this test covers and what still needs separate checks.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt"),
                "PASS: repeated-word alignment, invalid-span rejection, local endpoint, Chinese selection highlight, popup rendering.\r\n" +
                "Local model integration tested separately.\r\nCross-application selection compatibility requires on-device user trial.\r\n");
        }
    }
}
