/*
 * Stand-in for the Ollama model runtime that Setup installs and LightTranslate starts as
 * `runtime/ollama.exe serve`. It listens on OLLAMA_HOST and keeps its models in OLLAMA_MODELS.
 * Its one model is the English–Chinese glossary shipped beside it: /api/pull copies that glossary
 * in under the model's name, and /api/chat computes each reply from the pulled glossary for the
 * prompts LightTranslate's Engine writes (see Glossary). It is not a language model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace OllamaStandIn
{
    static class Program
    {
        const string Version = "0.33.3";
        static string models;

        static int Main(string[] args)
        {
            if (args.Length == 0 || args[0] != "serve") { Console.Error.WriteLine("usage: ollama serve"); return 2; }
            string host = Environment.GetEnvironmentVariable("OLLAMA_HOST") ?? "127.0.0.1:11434";
            models = Environment.GetEnvironmentVariable("OLLAMA_MODELS") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ollama", "models");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + host + "/");
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
            }
        }

        static string ModelFile(string name)
        {
            return Path.Combine(models, name.Replace(':', '_').Replace('/', '_') + ".tsv");
        }

        static void Handle(HttpListenerContext context)
        {
            var json = new JavaScriptSerializer();
            var response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path == "/api/version") { Send(response, 200, new { version = Version }); return; }
                if (context.Request.HttpMethod != "POST") { Send(response, 404, new { error = "not found" }); return; }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var request = json.DeserializeObject(body) as Dictionary<string, object>;
                if (request == null) { Send(response, 400, new { error = "invalid request" }); return; }
                string model = (request.ContainsKey("model") ? request["model"] : request.ContainsKey("name") ? request["name"] : null) as string;
                if (string.IsNullOrEmpty(model)) { Send(response, 400, new { error = "model is required" }); return; }
                if (path == "/api/pull") Pull(response, model);
                else if (path == "/api/chat") Chat(response, model, request);
                else Send(response, 404, new { error = "not found" });
            }
            catch (Exception error)
            {
                try { Send(response, 500, new { error = error.Message }); } catch (Exception) { }
            }
        }

        static void Send(HttpListenerResponse response, int status, object value)
        {
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }

        // Streams one JSON object a line, as the real pull does, ending with success.
        static void Pull(HttpListenerResponse response, string model)
        {
            var json = new JavaScriptSerializer();
            // Whatever model is named, the pull copies the same bundled glossary.tsv, where Ollama
            // downloads that model's own files.
            byte[] glossary = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "glossary.tsv"));
            response.StatusCode = 200;
            response.ContentType = "application/x-ndjson";
            response.SendChunked = true;
            using (var output = new StreamWriter(response.OutputStream, new UTF8Encoding(false)))
            {
                Action<object> line = value => { output.Write(json.Serialize(value) + "\n"); output.Flush(); };
                line(new { status = "pulling manifest" });
                Directory.CreateDirectory(models);
                string partial = ModelFile(model) + ".partial";
                using (var file = File.Create(partial))
                    for (int done = 0; done < glossary.Length; )
                    {
                        int count = Math.Min(1024, glossary.Length - done);
                        file.Write(glossary, done, count);
                        done += count;
                        line(new { status = "pulling glossary", total = glossary.Length, completed = done });
                    }
                line(new { status = "verifying sha256 digest" });
                File.Copy(partial, ModelFile(model), true);
                File.Delete(partial);
                line(new { status = "writing manifest" });
                line(new { status = "success" });
            }
            response.Close();
        }

        static void Chat(HttpListenerResponse response, string model, Dictionary<string, object> request)
        {
            string file = ModelFile(model);
            if (!File.Exists(file)) { Send(response, 404, new { error = "model '" + model + "' not found, try pulling it first" }); return; }
            var messages = request.ContainsKey("messages") ? request["messages"] as object[] : null;
            // Only the last message is read, so earlier turns and any system message are ignored,
            // unlike Ollama, which gives the model the whole conversation.
            var last = messages != null && messages.Length > 0 ? messages[messages.Length - 1] as Dictionary<string, object> : null;
            string prompt = last != null ? last["content"] as string ?? "" : "";
            // Any non-null format counts as an alignment request and its schema is not applied,
            // whereas Ollama constrains the reply to the given format.
            string reply = new Glossary(file).Answer(prompt, request.ContainsKey("format") && request["format"] != null);
            // A reply longer than num_predict is cut there, as a model stops at its output limit.
            int limit = int.MaxValue;
            var options = request.ContainsKey("options") ? request["options"] as Dictionary<string, object> : null;
            if (options != null && options.ContainsKey("num_predict")) limit = Convert.ToInt32(options["num_predict"]);
            // The limit counts characters here, where Ollama's num_predict counts tokens.
            bool cut = limit >= 0 && reply.Length > limit;
            // One JSON object is always sent, with no streaming, whereas Ollama streams chat
            // replies unless stream is false.
            Send(response, 200, new
            {
                model = model,
                created_at = DateTime.UtcNow.ToString("o"),
                message = new { role = "assistant", content = cut ? reply.Substring(0, limit) : reply },
                done = true,
                done_reason = cut ? "length" : "stop"
            });
        }
    }
}
