/*
 * A small recursive-descent JSON reader. Parse threads one index, passed by ref, through Value,
 * String, Word and Expect, and builds the tree from five kinds of value: Dictionary<string,
 * object> for objects, List<object> for arrays, and string, double, bool or null for the rest.
 * Whitespace is skipped before every token. Once the single top-level value is read, only
 * whitespace may follow it. Callers then read the tree through Obj, Arr, Str, Num and the array
 * helpers, which cast a node and throw InvalidDataException when it is the wrong kind.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WelmeDor.Core
{
    // Just enough JSON for the model file: objects, arrays, strings, numbers,
    // true, false and null. Bad text throws; LayoutModel turns that into its own
    // FormatException.
    public static class MiniJson
    {
        public static object Parse(string s)
        {
            int i = 0;
            object v = Value(s, ref i);
            Skip(s, ref i);
            // Anything after the one top-level value is an error. For "1 2", the number stops at
            // index 1, Skip moves i to 2, and the call throws "unexpected text at 2".
            if (i < s.Length) throw new InvalidDataException("unexpected text at " + i);
            return v;
        }

        public static Dictionary<string, object> Obj(object v)
        {
            var o = v as Dictionary<string, object>;
            if (o == null) throw new InvalidDataException("expected an object");
            return o;
        }

        public static List<object> Arr(object v)
        {
            var a = v as List<object>;
            if (a == null) throw new InvalidDataException("expected an array");
            return a;
        }

        public static string Str(object v)
        {
            // A null passes through as null, so a JSON null is accepted wherever a string is
            // expected, and StrArray can return null entries.
            if (v == null) return null;
            var s = v as string;
            if (s == null) throw new InvalidDataException("expected a string");
            return s;
        }

        public static double Num(object v)
        {
            // Only a double is accepted. The parser gives every number as a double, so true or a
            // numeric string such as "3" fails here.
            if (!(v is double)) throw new InvalidDataException("expected a number");
            return (double)v;
        }

        /// <summary>
        /// Each element is cast on its own, and one element of the wrong kind throws for the whole
        /// array.
        /// </summary>
        public static double[] NumArray(object v) { return Arr(v).Select(Num).ToArray(); }
        public static string[] StrArray(object v) { return Arr(v).Select(Str).ToArray(); }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            // This catches empty input and a value missing after ':' or ','.
            if (i >= s.Length) throw new InvalidDataException("unexpected end of text");
            char c = s[i];
            if (c == '{')
            {
                var o = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                // The empty object is handled before the loop. A trailing comma, as in {"a":1,},
                // therefore fails: after the comma the loop wants a key and finds '}'.
                if (i < s.Length && s[i] == '}') { i++; return o; }
                while (true)
                {
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw new InvalidDataException("expected a key at " + i);
                    string k = String(s, ref i);
                    Skip(s, ref i);
                    Expect(s, ref i, ':');
                    // A repeated key overwrites the earlier value, so {"a":1,"a":2} yields a = 2.
                    o[k] = Value(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return o;
                }
            }
            if (c == '[')
            {
                var a = new List<object>();
                i++; Skip(s, ref i);
                // As with objects, [1,] fails: after the comma, Value finds ']', which starts no
                // value, and throws "bad value".
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return a;
                }
            }
            if (c == '"') return String(s, ref i);
            // Words match as a prefix of the remaining text. Top-level "trueX" therefore reads
            // true and then fails on the X as unexpected text.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // A number is the longest run of sign, digit, point and exponent characters, parsed as
            // a double in the invariant culture, so the decimal mark is always '.'. An empty run,
            // as for an unquoted word, throws, and so does a run that does not parse, such as
            // "1-2".
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double d;
            if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw new InvalidDataException("bad value at " + start);
            return d;
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new InvalidDataException("expected '" + c + "' at " + i);
            i++;
        }

        static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static string String(string s, ref int i)
        {
            // This is entered with i on the opening quote and returns with i just past the closing
            // quote.
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw new InvalidDataException("unterminated string");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw new InvalidDataException("unterminated string");
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    // Exactly four hex digits become one UTF-16 char, so a surrogate pair arrives
                    // as two escapes and is appended as two chars. Digits that are not hex are
                    // rejected by int.Parse.
                    case 'u':
                        if (i + 4 > s.Length) throw new InvalidDataException("bad escape");
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Any other escaped character stands for itself, which covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
        }
    }
}
