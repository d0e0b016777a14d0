/*
 * Recursive-descent JSON reader. Each helper takes the text and a ref index and moves the index
 * past what it consumed, so the caller carries on from there. Value picks a branch from the first
 * non-space character. Objects and arrays call back into Value for their members.
 * ParseStringTables uses Parse to read a two-level map of string tables with ordinal keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PrisaRio
{
    /// <summary>
    /// 极简 JSON 解析：对象 → Dictionary&lt;string, object&gt;，数组 → List&lt;object&gt;，
    /// 字符串、数字（long / double）、布尔、null。格式错误抛 FormatException。
    /// </summary>
    internal static class MiniJson
    {
        public static object Parse(string json)
        {
            if (json == null) throw new FormatException("null json");
            int i = 0;
            object v = Value(json, ref i);
            Skip(json, ref i);
            // Only whitespace may follow the value. For example, "{} x" parses the object, skips
            // to index 3 and throws "trailing text at 3".
            if (i != json.Length) throw new FormatException("trailing text at " + i);
            return v;
        }

        /// <summary>对象的对象：{"names":{"Point":"点"},…}；非对象的表与非字符串的值被跳过。</summary>
        public static Dictionary<string, Dictionary<string, string>> ParseStringTables(string json)
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            // A top-level value that is not an object gives an empty result rather than an error.
            if (!(Parse(json) is Dictionary<string, object> root)) return result;
            foreach (var kv in root)
            {
                if (!(kv.Value is Dictionary<string, object> table)) continue;
                var t = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var e in table)
                    if (e.Value is string s) t[e.Key] = s;
                // A repeated table name replaces the earlier table.
                result[kv.Key] = t;
            }
            return result;
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("unexpected end");
            char c = s[i];
            if (c == '{') return Object(s, ref i);
            if (c == '[') return Array(s, ref i);
            if (c == '"') return String(s, ref i);
            // The literal is matched ordinally and case-sensitively, so "True" falls through to
            // Number and fails there.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // Anything not recognised above is tried as a number. Number throws when the text
            // there is not numeric.
            return Number(s, ref i);
        }

        static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static Dictionary<string, object> Object(string s, ref int i)
        {
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            // The opening brace is consumed first, so an empty object "{ }" returns at once.
            i++; Skip(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return d; }
            while (true)
            {
                Skip(s, ref i);
                // Keys must be quoted strings.
                if (i >= s.Length || s[i] != '"') throw new FormatException("key expected at " + i);
                string key = String(s, ref i);
                Skip(s, ref i);
                if (i >= s.Length || s[i] != ':') throw new FormatException("':' expected at " + i);
                i++;
                // A repeated key overwrites the earlier value, so the last one wins.
                d[key] = Value(s, ref i);
                Skip(s, ref i);
                // After a comma the loop needs another key, so a trailing comma as in {"a":1,}
                // throws "key expected".
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; return d; }
                throw new FormatException("',' or '}' expected at " + i);
            }
        }

        static List<object> Array(string s, ref int i)
        {
            var list = new List<object>();
            i++; Skip(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return list; }
            while (true)
            {
                // A trailing comma as in [1,] reaches Value at ']', which Number rejects.
                list.Add(Value(s, ref i));
                Skip(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; return list; }
                throw new FormatException("',' or ']' expected at " + i);
            }
        }

        static string String(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash at the very end leaves the loop and is reported as an unterminated
                // string.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("bad \\u escape");
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Any other escaped character is kept as it is, so \" \\ and \/ work and an
                    // unknown \q becomes q.
                    default: sb.Append(e); break; // \" \\ \/
                }
            }
            throw new FormatException("unterminated string");
        }

        static object Number(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string n = s.Substring(start, i - start);
            // Integers that fit a long come back as long. "12.5", "1e3" (1000) and values past
            // long's range come back as double.
            if (long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l)) return l;
            if (double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            // An empty run, as with "@", throws naming that character and its index.
            throw new FormatException("unexpected '" + (start < s.Length ? s[start].ToString() : "") + "' at " + start);
        }
    }
}
