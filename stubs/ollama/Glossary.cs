/*
 * The stand-in model: replies computed from an English–Chinese glossary for each kind of prompt
 * that LightTranslate's Engine writes. Translation goes phrase by phrase, longest glossary match
 * first, and keeps unknown words as they are; the alignment, Match, MatchEnglish and candidate
 * prompts are answered from the same matches, copied as they stand in the texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace OllamaStandIn
{
    class Glossary
    {
        // A phrase found in a text: where it stands, as it is written, and its counterpart.
        class Piece
        {
            public int Start;
            public string Text, Counterpart;
        }

        const string Western = ",.;:?!", Eastern = "，。；：？！";
        readonly List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();

        public Glossary(string file)
        {
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                if (line.StartsWith("#") || line.IndexOf('\t') < 0) continue;
                string[] sides = line.Split('\t');
                pairs.Add(new KeyValuePair<string, string>(sides[0].Trim(), sides[1].Trim()));
            }
        }

        static bool IsCjk(char c) { return (c >= 0x4E00 && c <= 0x9FFF) || (c >= 0x3400 && c <= 0x4DBF) || (c >= 0xF900 && c <= 0xFAFF); }
        static bool IsLatin(char c) { return c < 0x80 && char.IsLetterOrDigit(c); }
        static bool Chinese(string text) { return text.Count(IsCjk) >= text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Count(w => w.Any(IsLatin)); }

        static string Between(string text, string after, string before)
        {
            int start = text.IndexOf(after, StringComparison.Ordinal);
            if (start < 0) return null;
            start += after.Length;
            int end = before == null ? text.Length : text.IndexOf(before, start, StringComparison.Ordinal);
            return end < 0 ? null : text.Substring(start, end - start);
        }

        /// <summary>
        /// Replies come from glossary lookups keyed on fixed phrases in the prompt, not from
        /// following the prompt's instructions as a language model does; a prompt carrying none of
        /// those phrases is translated whole at the end.
        /// </summary>
        public string Answer(string prompt, bool aligned)
        {
            if (aligned)
            {
                bool englishSource = prompt.Contains("按英文出现顺序");
                string source = englishSource ? Between(prompt, "\n英文：", "\n中文：") : Between(prompt, "\n中文：", "\n英文：");
                string target = englishSource ? Between(prompt, "\n中文：", null) : Between(prompt, "\n英文：", null);
                return Alignments(source ?? "", target ?? "");
            }
            if (prompt.Contains("只输出候选编号")) return Candidate(prompt);
            string fragment = Between(prompt, "【", "】");
            if (prompt.Contains("现在只找出中文片段【"))
                return Source(Between(prompt, "英文原文：", "\n中文译文：") ?? "", fragment);
            if (prompt.Contains("现在只找出英文片段【"))
                return Source(Between(prompt, "中文原文：", "\n英文译文：") ?? "", fragment);
            if (prompt.Contains("对应上面译文中的哪个"))
            {
                string translation = prompt.Contains("已有中文译文：") ? Between(prompt, "已有中文译文：", "\n") : Between(prompt, "已有英文译文：", "\n");
                return Counterpart(fragment, translation ?? "");
            }
            string text = Between(prompt, "待译英文：\n", null) ?? Between(prompt, "待译中文：\n", null);
            if (text == null && (prompt.Contains("请只给单词【") || prompt.Contains("请只给中文词语【"))) text = fragment;
            return Translate(text ?? prompt);
        }

        // Glossary phrases in text, left to right, longest first; unknown words become pieces of their own.
        List<Piece> Pieces(string text, bool chinese)
        {
            var found = new List<Piece>();
            for (int i = 0; i < text.Length; )
            {
                Piece best = null;
                foreach (var pair in pairs)
                {
                    string key = chinese ? pair.Value : pair.Key, value = chinese ? pair.Key : pair.Value;
                    if (key.Length == 0 || (best != null && key.Length <= best.Text.Length) || i + key.Length > text.Length) continue;
                    if (string.Compare(text, i, key, 0, key.Length, StringComparison.OrdinalIgnoreCase) != 0) continue;
                    // English phrases match whole words only.
                    if (!chinese && ((i > 0 && IsLatin(text[i - 1])) || (i + key.Length < text.Length && IsLatin(text[i + key.Length])))) continue;
                    best = new Piece { Start = i, Text = text.Substring(i, key.Length), Counterpart = value };
                }
                if (best == null)
                {
                    int end = i + 1;
                    if (IsLatin(text[i])) while (end < text.Length && IsLatin(text[end])) end++;
                    best = new Piece { Start = i, Text = text.Substring(i, end - i), Counterpart = null };
                }
                found.Add(best);
                i += best.Text.Length;
            }
            return found;
        }

        public string Translate(string text)
        {
            bool chinese = Chinese(text);
            var output = new StringBuilder();
            foreach (var piece in Pieces(text.Trim(), chinese))
            {
                string word = piece.Counterpart ?? piece.Text;
                int mark = (chinese ? Eastern : Western).IndexOf(piece.Text[0]);
                if (piece.Counterpart == null && mark >= 0 && piece.Text.Length == 1) { output.Append((chinese ? Western : Eastern)[mark]); continue; }
                if (word.Trim().Length == 0) continue;
                // Latin words stand apart from each other and from Chinese; Chinese runs on.
                if (output.Length > 0)
                {
                    char previous = output[output.Length - 1];
                    bool latinBefore = IsLatin(previous) || (chinese && Western.IndexOf(previous) >= 0);
                    if (latinBefore || (IsLatin(word[0]) && IsCjk(previous))) output.Append(' ');
                }
                output.Append(word);
            }
            string result = output.ToString().Trim();
            if (chinese && result.Length > 0) result = char.ToUpperInvariant(result[0]) + result.Substring(1);
            return result;
        }

        // The glossary pairs found on both sides, in source order, each side copied from its text.
        string Alignments(string source, string target)
        {
            bool chinese = Chinese(source);
            var list = new List<object>();
            foreach (var piece in Pieces(source, chinese))
            {
                if (string.IsNullOrEmpty(piece.Counterpart)) continue;
                int at = target.IndexOf(piece.Counterpart, chinese ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
                if (at >= 0) list.Add(new Dictionary<string, string> { { "source", piece.Text }, { "target", target.Substring(at, piece.Counterpart.Length) } });
            }
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "alignments", list } });
        }

        // Match: the source phrase whose counterpart is the fragment, copied from the source.
        string Source(string source, string fragment)
        {
            if (string.IsNullOrEmpty(fragment)) return "?";
            foreach (var piece in Pieces(source, Chinese(source)))
                if (piece.Counterpart != null && string.Equals(piece.Counterpart, fragment, StringComparison.OrdinalIgnoreCase)) return piece.Text;
            return "?";
        }

        // MatchEnglish: the counterpart of the fragment as it stands in the translation.
        string Counterpart(string fragment, string translation)
        {
            if (string.IsNullOrEmpty(fragment)) return "?";
            string meaning = Translate(fragment);
            int at = meaning.Length == 0 ? -1 : translation.IndexOf(meaning, StringComparison.OrdinalIgnoreCase);
            return at < 0 ? "?" : translation.Substring(at, meaning.Length);
        }

        // The number of the marked occurrence among the listed candidates, or -1.
        static string Candidate(string prompt)
        {
            string marked = prompt.Split('\n')[0];
            int open = marked.IndexOf('【'), close = marked.IndexOf('】', open + 1);
            if (open < 0 || close < 0) return "-1";
            string before = marked.Substring(0, open), fragment = marked.Substring(open + 1, close - open - 1);
            int colon = before.IndexOf('：');
            if (colon >= 0) before = before.Substring(colon + 1);
            int occurrence = 0;
            for (int at = before.IndexOf(fragment, StringComparison.OrdinalIgnoreCase); fragment.Length > 0 && at >= 0;
                at = before.IndexOf(fragment, at + fragment.Length, StringComparison.OrdinalIgnoreCase)) occurrence++;
            int candidates = prompt.Split('\n').Count(line => line.StartsWith("候选 "));
            return occurrence < candidates ? occurrence.ToString() : "-1";
        }
    }
}
