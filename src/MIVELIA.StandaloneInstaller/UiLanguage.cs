using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MIVELIA.StandaloneInstaller
{
    // Ngôn ngữ giao diện đặt CÙNG lúc với cài đặt — ghi thẳng vào tệp do ứng dụng CAD đọc.
    // Đường dẫn + khóa + lựa chọn lấy từ Config.
    internal static class UiLanguage
    {
        public static bool Enabled
        {
            // Both values must be non-empty. If either is empty, Install skips the whole language
            // step.
            get { return !string.IsNullOrEmpty(Config.LangFile) && !string.IsNullOrEmpty(Config.LangOptions); }
        }

        // Danh sách lựa chọn: cặp mã→nhãn, theo đúng thứ tự khai báo.
        public static List<KeyValuePair<string, string>> Options()
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            foreach (string part in Config.LangOptions.Split('|'))
            {
                int eq = part.IndexOf('=');
                // eq > 0 drops any entry with no '=' or with an empty code. Duplicate codes are
                // kept in the order they are declared.
                if (eq > 0) list.Add(new KeyValuePair<string, string>(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()));
            }
            return list;
        }

        // Mã có trong danh sách lựa chọn hợp lệ?
        public static bool IsOption(string code)
        {
            // Codes compare case-insensitively. LangOptions is parsed again on every call.
            foreach (KeyValuePair<string, string> o in Options())
                if (string.Equals(o.Key, code, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string FilePath(string targetDir)
        {
            // Path.Combine returns its second argument unchanged when that argument is rooted.
            // Once %APPDATA% expands to an absolute path, targetDir is ignored. An undefined
            // variable is left unexpanded, and the path then becomes relative to targetDir.
            return Path.Combine(targetDir, Environment.ExpandEnvironmentVariables(Config.LangFile));
        }

        // Ngôn ngữ đang lưu: mã; "auto" nếu theo Windows; null nếu chưa có hoặc không đọc được.
        public static string ReadCurrent(string targetDir)
        {
            try
            {
                string path = FilePath(targetDir);
                if (!File.Exists(path)) return null;
                string text = File.ReadAllText(path, Encoding.UTF8);
                int vs, ve;
                if (!FindRonValue(text, Config.LangStorageKey, out vs, out ve)) return null; // chưa có mục ngôn ngữ
                // [vs,ve) includes both quotes, so vs+1 with length ve-vs-2 strips them. For
                // example, "{}" at vs=10, ve=14 gives Substring(11, 2), which is {}.
                string body = RonUnescape(text.Substring(vs + 1, ve - vs - 2)); // prefs JSON bên trong chuỗi
                int lvs, lve;
                if (!FindTopLevelValue(body, Config.LangField, out lvs, out lve)) return null;
                string raw = body.Substring(lvs, lve - lvs).Trim();
                if (raw == "null") return "auto"; // null = theo Windows = "auto" của combobox
                // The value between the quotes is returned without JSON-unescaping. Numbers,
                // booleans and objects yield null.
                return raw.Length >= 2 && raw[0] == '"' ? raw.Substring(1, raw.Length - 2) : null; // không hiểu → null
            }
            catch { return null; }
        }

        // Ghi ngôn ngữ vào file ron; giữ nguyên mọi mục khác (cấu trúc không hiểu → huỷ).
        public static bool Apply(string targetDir, string code)
        {
            string path = FilePath(targetDir);
            // code goes into the JSON verbatim, so it must not contain '"' or '\'.
            string entry = "\"" + Config.LangField + "\":\"" + code + "\""; // mục JSON của ngôn ngữ
            string newText;
            if (!File.Exists(path))
            {
                // Builds a ron map with one entry whose value is the prefs JSON encoded as a ron
                // string, e.g. {"cadcraft.prefs": "{\"interfaceLanguage\":\"vi\"}",}.
                newText = "{\n    " + RonString(Config.LangStorageKey) + ": " + RonString("{" + entry + "}") + ",\n}";
            }
            else
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                int vs, ve;
                if (FindRonValue(text, Config.LangStorageKey, out vs, out ve))
                {
                    string body = RonUnescape(text.Substring(vs + 1, ve - vs - 2));
                    int lvs, lve;
                    // Only the span of the old value is replaced; all other prefs text stays as it
                    // was.
                    if (FindTopLevelValue(body, Config.LangField, out lvs, out lve))
                        body = body.Substring(0, lvs) + "\"" + code + "\"" + body.Substring(lve);
                    else
                    {
                        // The new field becomes the first member. A comma is added only when the
                        // object already had members.
                        int open = body.IndexOf('{');
                        if (open < 0) return false;
                        bool empty = body.Substring(open + 1).Trim().StartsWith("}");
                        body = body.Substring(0, open + 1) + entry + (empty ? "" : ",") + body.Substring(open + 1);
                    }
                    newText = text.Substring(0, vs) + RonString(body) + text.Substring(ve);
                }
                else
                {
                    // Adds the key as the first member of the ron map, right after the first '{'.
                    int open = text.IndexOf('{');
                    if (open < 0) return false;
                    newText = text.Substring(0, open + 1) + "\n    " + RonString(Config.LangStorageKey) + ": " +
                              RonString("{" + entry + "}") + "," + text.Substring(open + 1);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The text is written to a sibling file first and then swapped in with File.Replace,
            // so the target is never left half-written. A leftover temp file from an earlier run
            // is simply overwritten.
            string tmp = path + ".installer-tmp";
            File.WriteAllText(tmp, newText, new UTF8Encoding(false));
            // Thay tệp gốc, không giữ bản sao lưu.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            return true;
        }

        // ---- parser tệp ron tối giản
        // Cấu trúc lạ → trả false hoặc ném FormatException; tệp không bị ghi đè.
        private static void SkipWs(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        private static int SkipQuoted(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("thiếu chuỗi");
            int start = i; i++;
            while (i < s.Length && s[i] != '"') i += s[i] == '\\' ? 2 : 1;
            if (i >= s.Length) throw new FormatException("chuỗi chưa đóng");
            i++;
            // Returns the index of the opening quote and leaves i one past the closing quote.
            return start;
        }

        // Giá trị của khóa top-level (đã ron-unescape) + chỉ số [vs,ve) của giá trị (chuỗi gồm cả ngoặc kép)
        private static bool FindRonValue(string ron, string key, out int vs, out int ve)
        {
            vs = ve = -1;
            int i = 0; SkipWs(ron, ref i);
            if (i >= ron.Length || ron[i] != '{') return false;
            i++;
            while (true)
            {
                SkipWs(ron, ref i); if (i >= ron.Length) return false;
                if (ron[i] == '}') return false;
                int ks = SkipQuoted(ron, ref i);
                // Keys are compared after unescaping.
                string k = RonUnescape(ron.Substring(ks + 1, i - ks - 2));
                SkipWs(ron, ref i); if (i >= ron.Length || ron[i] != ':') return false;
                i++; SkipWs(ron, ref i);
                // Every top-level value must be a ron string. Any other kind of value throws
                // FormatException, which aborts Apply before anything is written.
                int vstart = SkipQuoted(ron, ref i);
                if (k == key) { vs = vstart; ve = i; return true; }
                // The comma is optional, which allows the trailing comma ron permits.
                SkipWs(ron, ref i); if (i < ron.Length && ron[i] == ',') i++;
            }
        }

        // Giải mã chuỗi ron (escape: \\ \" \' \n \r \t \0 \xHH \u{H..H}; ký tự khác giữ nguyên)
        private static string RonUnescape(string body)
        {
            StringBuilder sb = new StringBuilder(body.Length);
            for (int i = 0; i < body.Length; i++)
            {
                char c = body[i];
                // A backslash at the very end is kept literally.
                if (c != '\\' || i + 1 >= body.Length) { sb.Append(c); continue; }
                char n = body[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '0': sb.Append('\0'); break;
                    // \x takes exactly two hex digits. A short or invalid escape throws.
                    case 'x': sb.Append((char)Convert.ToInt32(body.Substring(i + 1, 2), 16)); i += 2; break;
                    case 'u':
                        if (i + 1 < body.Length && body[i + 1] == '{')
                        {
                            int end = body.IndexOf('}', i);
                            // The braced value is a code point and may produce a surrogate pair. i
                            // = end leaves the loop's i++ to step past '}'. A missing '}' makes
                            // end -1, and Substring then throws.
                            sb.Append(char.ConvertFromUtf32(Convert.ToInt32(body.Substring(i + 2, end - i - 2), 16)));
                            i = end;
                        }
                        else { sb.Append((char)Convert.ToInt32(body.Substring(i + 1, 4), 16)); i += 4; }
                        break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }

        // Mã hóa chuỗi sang cú pháp ron ("..." + escape)
        private static string RonString(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // The single quote is escaped as well, so the output is valid inside either
                // quoting style.
                if (c == '\\' || c == '"' || c == '\'') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c >= 0x20 && c < 0x7f) sb.Append(c);
                else
                {
                    int cp = char.IsHighSurrogate(c) && i + 1 < s.Length ? char.ConvertToUtf32(c, s[++i]) : c;
                    sb.Append("\\u{").Append(cp.ToString("x")).Append('}');
                }
            }
            return sb.Append('"').ToString();
        }

        // ---- parser JSON tối giản (cho prefs bên trong chuỗi ron) ----
        private static void SkipJsonString(string s, ref int i)
        {
            // The caller must be positioned on the opening quote.
            i++;
            while (i < s.Length && s[i] != '"') i += s[i] == '\\' ? 2 : 1;
            i++;
        }

        private static void SkipJsonValue(string s, ref int i)
        {
            SkipWs(s, ref i); if (i >= s.Length) return;
            if (s[i] == '"') { SkipJsonString(s, ref i); return; }
            if (s[i] == '{' || s[i] == '[')
            {
                // Braces and brackets share one depth counter and are not matched by kind. Strings
                // are skipped, so brackets inside them are not counted.
                int depth = 0;
                while (i < s.Length)
                {
                    char c = s[i];
                    if (c == '"') { SkipJsonString(s, ref i); continue; }
                    if (c == '{' || c == '[') depth++;
                    else if (c == '}' || c == ']') { depth--; if (depth == 0) { i++; return; } }
                    i++;
                }
                return;
            }
            while (i < s.Length && s[i] != ',' && s[i] != '}' && s[i] != ']' && !char.IsWhiteSpace(s[i])) i++;
        }

        // Giá trị của khóa top-level (giữ dạng thô JSON); chỉ số [vs,ve) của giá trị; false nếu không hiểu cấu trúc
        private static bool FindTopLevelValue(string json, string key, out int vs, out int ve)
        {
            vs = ve = -1;
            int i = 0; SkipWs(json, ref i);
            if (i >= json.Length || json[i] != '{') return false;
            i++;
            while (true)
            {
                SkipWs(json, ref i); if (i >= json.Length) return false;
                if (json[i] == '}') return false;
                if (json[i] != '"') return false;
                int ks = i; SkipJsonString(json, ref i);
                // JSON keys are compared raw, without unescaping.
                string k = json.Substring(ks + 1, i - ks - 2);
                SkipWs(json, ref i); if (i >= json.Length || json[i] != ':') return false;
                i++; SkipWs(json, ref i);
                int vstart = i;
                SkipJsonValue(json, ref i);
                if (k == key) { vs = vstart; ve = i; return true; }
                SkipWs(json, ref i); if (i < json.Length && json[i] == ',') i++;
            }
        }
    }
}
