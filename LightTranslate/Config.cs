/*
 * Holds the app's settings and saves them as UTF-8 JSON in settings.json beside the executable.
 * Load starts from the built-in defaults and copies over only the auto-translate flag, the
 * update-check flag and the excluded-app list, so Endpoint and Model always keep their defaults.
 * The other classes are plain field holders for data that is serialized or passed around.
 */
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace LightTranslate
{
    public class Config
    {
        public string Endpoint = "http://127.0.0.1:11435/api/chat";
        public string Model = "qwen3:4b-instruct-2507-q4_K_M";
        public bool AutoTranslate = true;
        public bool CheckUpdates = true;
        public System.Collections.Generic.List<string> ExcludedApps = AppFilter.DefaultList();

        public static string PathName =>
            Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        public void Save() => File.WriteAllText(PathName, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);

        public static Config Load()
        {
            var fallback = new Config();
            try
            {
                var loaded = new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(PathName));
                fallback.AutoTranslate = loaded.AutoTranslate;
                fallback.CheckUpdates = loaded.CheckUpdates;
                // A null list in the file keeps the default exclusions instead of clearing them.
                if (loaded.ExcludedApps != null) fallback.ExcludedApps = loaded.ExcludedApps;
            }
            catch { }
            return fallback;
        }
    }

    public class Pair
    {
        public string source;
        public string target;
        public int sourceOccurrence;
        public int targetOccurrence;
    }

    public class Answer
    {
        public string translation;
        public string note;
        public System.Collections.Generic.List<Pair> alignments;
    }

    public class Span
    {
        public int S, T, SL, TL;
    }

    public class Selection
    {
        public string Text, Context;
    }
}
