using System;
using System.Text.RegularExpressions;

namespace SimpleLobby.Core
{
    // Rich-text handling: detects and strips markup tags (<size>, <color>,
    // <b>, ...) and \u/\n escapes, e.g. when building log lines.
    internal static class RichText
    {
        // Opening/closing tags and self-closing tags: <size=90&r=255&g=202&b=15>,
        // <b>, </color>. Anything between < and > is markup.
        private static readonly Regex Tag = new Regex(@"<[^>]*>", RegexOptions.CultureInvariant);
        // The \u and \n escapes (\uXXXX; plus \uXXXXXX / 5-8 hex; and \n \r \t).
        private static readonly Regex Escape = new Regex(@"\\[uU][0-9a-fA-F]{4,8}|\\[nrt]", RegexOptions.CultureInvariant);

        // Strip tags, then escapes, repeatedly. Iterative on purpose: removing
        // one escape can reveal a new `<tag` and vice versa. Looping until a
        // pass changes nothing gives the fixed point, so Strip is idempotent.
        //
        // Fast path for the common case: a plain sentence with no '<' and no '\'
        // returns as-is without a single regex run.

        internal static bool HasMarkup(string s)
        {
            // Unlike Strip, this runs both regexes even on plain text.
            return !string.IsNullOrEmpty(s) && (Tag.IsMatch(s) || Escape.IsMatch(s));
        }

        internal static string Strip(string s)
        {
            // Null returns empty, so callers never receive null from Strip.
            if (string.IsNullOrEmpty(s) || (s.IndexOf('<') < 0 && s.IndexOf('\\') < 0))
            {
                return s ?? "";
            }
            string prev;
            do
            {
                prev = s;
                // Tags go first, then escapes; the loop repeats until a pass changes nothing.
                s = Escape.Replace(Tag.Replace(s, ""), "");
            } while (s != prev);
            return s;
        }
    }
}
