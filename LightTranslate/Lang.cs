/*
 * Decides whether text is Chinese by comparing Han characters with Latin words, where each run of
 * letters counts once. Example: "H 的切向" has three Han characters and one word, so it is Chinese.
 */
using System.Windows.Forms;

namespace LightTranslate {
    public static class Lang {
        // Han ideographs only.
        public static bool IsCjk(char c) {
            return (c >= 0x4E00 && c <= 0x9FFF) || (c >= 0x3400 && c <= 0x4DBF) || (c >= 0xF900 && c <= 0xFAFF);
        }

        public static bool IsChinese(string text) {
            if (string.IsNullOrEmpty(text)) return false;
            int cjk = 0, lat = 0; bool last = false;
            foreach (char c in text) {
                bool isLatin = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
                if (IsCjk(c)) cjk++;
                else if (isLatin && !last) lat++;
                last = isLatin;
            }
            return cjk > 0 && cjk >= lat;   // tie goes to Chinese
        }
    }
}
