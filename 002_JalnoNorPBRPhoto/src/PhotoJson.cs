/*
 * Reads preset JSON into a tree of PhotoJsonValue nodes by recursive descent. Value, Number, Str,
 * Word, Expect and SkipSpace share one character index passed by ref, and each advances it past
 * exactly what it consumed. Any syntax problem is thrown as a FormatException from Fail, carrying
 * the character position, and only Parse catches it, turning it into a null result plus a message.
 * Callers then read settings through the typed getters, which fall back instead of failing when a
 * member is missing or has another kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// One parsed JSON value. The typed getters read a member of an object and return the
    /// fallback when the member is missing or of another kind.
    /// </summary>
    public class PhotoJsonValue
    {
        /// <summary>
        /// Kind says which payload field is meaningful: boolValue, numberValue, stringValue, items
        /// or members; the others stay at their defaults.
        /// </summary>
        public enum Kind { Null, Bool, Number, String, Array, Object }

        public Kind kind;
        public bool boolValue;
        public double numberValue;
        public string stringValue;
        public List<PhotoJsonValue> items;
        public Dictionary<string, PhotoJsonValue> members;

        /// <summary>The member named key, or null when this is not an object or has no such
        /// member.</summary>
        public PhotoJsonValue Get(string key)
        {
            PhotoJsonValue v;
            if (kind != Kind.Object || members == null || key == null) return null;
            return members.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>A string member; an explicit JSON null gives null.</summary>
        public string GetString(string key, string fallback)
        {
            var v = Get(key);
            if (v == null) return fallback;
            // A missing member and an explicit null differ here: with fallback "x", {"modelPath":
            // null} gives null, while an object without modelPath gives "x".
            if (v.kind == Kind.Null) return null;
            return v.kind == Kind.String ? v.stringValue : fallback;
        }

        public float GetFloat(string key, float fallback)
        {
            var v = Get(key);
            // Only JSON numbers count, so a quoted "1" gives the fallback rather than 1.
            return v != null && v.kind == Kind.Number ? (float)v.numberValue : fallback;
        }

        /// <summary>A number member rounded to the nearest int, so 6.0 and 5.9999 both read 6.</summary>
        public int GetInt(string key, int fallback)
        {
            var v = Get(key);
            // Math.Round rounds halves to even by default, so 2.5 reads 2 and 3.5 reads 4.
            return v != null && v.kind == Kind.Number ? (int)Math.Round(v.numberValue) : fallback;
        }

        public bool GetBool(string key, bool fallback)
        {
            var v = Get(key);
            return v != null && v.kind == Kind.Bool ? v.boolValue : fallback;
        }

        /// <summary>An array of numbers, or null when missing or when any item is not a number.</summary>
        public float[] GetFloatArray(string key)
        {
            // All or nothing: [1, 2, "a"] gives null, never a partial array.
            double[] d = Numbers(Get(key));
            if (d == null) return null;
            var f = new float[d.Length];
            for (int i = 0; i < d.Length; i++) f[i] = (float)d[i];
            return f;
        }

        public int[] GetIntArray(string key)
        {
            double[] d = Numbers(Get(key));
            if (d == null) return null;
            var a = new int[d.Length];
            for (int i = 0; i < d.Length; i++) a[i] = (int)Math.Round(d[i]);
            return a;
        }

        static double[] Numbers(PhotoJsonValue v)
        {
            if (v == null || v.kind != Kind.Array || v.items == null) return null;
            var d = new double[v.items.Count];
            for (int i = 0; i < d.Length; i++)
            {
                // The first non-number item ends the scan with null.
                if (v.items[i].kind != Kind.Number) return null;
                d[i] = v.items[i].numberValue;
            }
            return d;
        }
    }

    /// <summary>A small strict JSON reader (RFC 8259) for preset files.</summary>
    public static class PhotoJson
    {
        /// <summary>The parsed value, or null with the reason and character position in error.</summary>
        public static PhotoJsonValue Parse(string text, out string error)
        {
            error = null;
            // Text that is empty or only whitespace is rejected before any parsing.
            if (string.IsNullOrWhiteSpace(text)) { error = "the text is empty"; return null; }
            int pos = 0;
            try
            {
                PhotoJsonValue v = Value(text, ref pos);
                SkipSpace(text, ref pos);
                // Exactly one top-level value is allowed; "1 2" fails here at character 2.
                if (pos < text.Length) throw Fail(pos, "unexpected text after the value");
                return v;
            }
            catch (FormatException e)
            {
                error = e.Message;
                return null;
            }
        }

        static PhotoJsonValue Value(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length) throw Fail(pos, "unexpected end");
            char c = s[pos];
            if (c == '{')
            {
                var v = new PhotoJsonValue { kind = PhotoJsonValue.Kind.Object, members = new Dictionary<string, PhotoJsonValue>() };
                pos++;
                SkipSpace(s, ref pos);
                // An empty object returns at once. A comma followed by '}' fails in the loop with
                // "expected a member name".
                if (pos < s.Length && s[pos] == '}') { pos++; return v; }
                while (true)
                {
                    SkipSpace(s, ref pos);
                    if (pos >= s.Length || s[pos] != '"') throw Fail(pos, "expected a member name");
                    string key = Str(s, ref pos);
                    SkipSpace(s, ref pos);
                    Expect(s, ref pos, ':');
                    // A repeated member name silently replaces the earlier value.
                    v.members[key] = Value(s, ref pos);
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                    Expect(s, ref pos, '}');
                    return v;
                }
            }
            if (c == '[')
            {
                var v = new PhotoJsonValue { kind = PhotoJsonValue.Kind.Array, items = new List<PhotoJsonValue>() };
                pos++;
                SkipSpace(s, ref pos);
                // After a comma another value is required, so [1,] fails inside Number with
                // "expected a value".
                if (pos < s.Length && s[pos] == ']') { pos++; return v; }
                while (true)
                {
                    v.items.Add(Value(s, ref pos));
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                    Expect(s, ref pos, ']');
                    return v;
                }
            }
            if (c == '"') return new PhotoJsonValue { kind = PhotoJsonValue.Kind.String, stringValue = Str(s, ref pos) };
            // Word matches a prefix only, so "truex" reads true and the leftover text fails later.
            // "True" matches nothing and fails in Number.
            if (Word(s, ref pos, "true")) return new PhotoJsonValue { kind = PhotoJsonValue.Kind.Bool, boolValue = true };
            if (Word(s, ref pos, "false")) return new PhotoJsonValue { kind = PhotoJsonValue.Kind.Bool };
            if (Word(s, ref pos, "null")) return new PhotoJsonValue { kind = PhotoJsonValue.Kind.Null };
            // Anything not recognised above ends up here, and Number reports it as "expected a
            // value".
            return Number(s, ref pos);
        }

        static PhotoJsonValue Number(string s, ref int pos)
        {
            int start = pos;
            if (pos < s.Length && s[pos] == '-') pos++;
            int digits = pos;
            // The scan accepts a loose run of digits, points and exponent letters, and a sign only
            // right after e or E; TryParse then decides whether the run is a valid number.
            while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == '.' || s[pos] == 'e' || s[pos] == 'E'
                   || ((s[pos] == '+' || s[pos] == '-') && (s[pos - 1] == 'e' || s[pos - 1] == 'E')))) pos++;
            double d;
            // When pos is past digits the scan consumed at least one character, so s[digits] is in
            // range. The digit check rejects ".5", "-.5" and a lone "-".
            if (pos == digits || !char.IsDigit(s[digits])
                || !double.TryParse(s.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw Fail(start, "expected a value");
            return new PhotoJsonValue { kind = PhotoJsonValue.Kind.Number, numberValue = d };
        }

        static string Str(string s, ref int pos)
        {
            // start keeps the opening quote's position, so an unterminated string is reported
            // where it began.
            int start = pos++;
            var sb = new StringBuilder();
            while (pos < s.Length)
            {
                char c = s[pos++];
                if (c == '"') return sb.ToString();
                // Raw characters below U+0020, such as a literal newline, must be written as
                // escapes.
                if (c < ' ') throw Fail(pos - 1, "control character in a string");
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character leaves the loop and falls through to the
                // unterminated error.
                if (pos >= s.Length) break;
                char e = s[pos++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (pos + 4 > s.Length || !int.TryParse(s.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            throw Fail(pos, "bad \\u escape");
                        sb.Append((char)code);
                        pos += 4;
                        break;
                    default: throw Fail(pos - 1, "bad escape");
                }
            }
            throw Fail(start, "unterminated string");
        }

        static bool Word(string s, ref int pos, string word)
        {
            // The match is ordinal and case-sensitive. If fewer characters remain than the word
            // needs, the comparison is nonzero and the word is not matched.
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0) return false;
            pos += word.Length;
            return true;
        }

        static void Expect(string s, ref int pos, char c)
        {
            if (pos >= s.Length || s[pos] != c) throw Fail(pos, "expected '" + c + "'");
            pos++;
        }

        /// <summary>
        /// Only the four JSON whitespace characters are skipped; other Unicode spaces reach Value
        /// and fail.
        /// </summary>
        static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && (s[pos] == ' ' || s[pos] == '\t' || s[pos] == '\n' || s[pos] == '\r')) pos++;
        }

        /// <summary>
        /// Fail returns rather than throws, so each call site writes "throw Fail(...)" and the
        /// compiler sees the path end. A message reads, for example, "expected ':' at character
        /// 12".
        /// </summary>
        static FormatException Fail(int pos, string what)
        {
            return new FormatException(what + " at character " + pos);
        }
    }
}
