/*
 * Replaces "{}" and "{n}" placeholders with arguments formatted in the current culture and turns
 * "{{" and "}}" into single braces. Any placeholder that cannot be resolved is copied through
 * unchanged.
 */
using System;
using System.Globalization;
using System.Text;

namespace TelleNor.Core.Text
{
    /// <summary>A deliberately small formatter for brace placeholders.</summary>
    public static class PyFormat
    {
        public static string Format(string text, params object[] args)
        {
            var result = new StringBuilder(text.Length + 16);
            int automatic = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '{' && i + 1 < text.Length && text[i + 1] == '{')
                {
                    result.Append('{');
                    i++;
                    continue;
                }
                // A single "}" on its own falls through and is copied as is.
                if (c == '}' && i + 1 < text.Length && text[i + 1] == '}')
                {
                    result.Append('}');
                    i++;
                    continue;
                }
                if (c == '{')
                {
                    int close = text.IndexOf('}', i + 1);
                    // An unclosed "{" copies the rest of the text verbatim and stops.
                    if (close < 0) { result.Append(text, i, text.Length - i); break; }
                    string named = text.Substring(i + 1, close - i - 1);
                    int index;
                    // The automatic counter ignores explicit indices. So "{} {0} {}" with
                    // ("a","b") gives "a a b". Names or format specs such as "{x}" or "{0:N}"
                    // parse to -1 and stay in the output as written.
                    if (named.Length == 0) index = automatic++;
                    else index = int.TryParse(named, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : -1;
                    if (index >= 0 && index < args.Length)
                        result.Append(Convert.ToString(args[index], CultureInfo.CurrentCulture));
                    else result.Append(text, i, close - i + 1);
                    i = close;
                }
                else result.Append(c);
            }
            return result.ToString();
        }
    }
}
