using System;
using System.Collections.Generic;

namespace PeldeBex.Althing
{
    /// <summary>
    /// Search over free text.
    ///
    /// Tokens are split on whitespace and all of them have to appear, in any order and anywhere in the
    /// text. Matching is on lowercased copies and uses the invariant culture, because tr-TR lowercases
    /// 'I' to a dotless 'ı' and a search for "ID" would then fail. The visible texts are never altered.
    /// </summary>
    internal static class SearchMatcher
    {
        public static string[] Tokens(string query)
        {
            // An empty or blank query gives no tokens, and no tokens match every text.
            if (string.IsNullOrWhiteSpace(query)) return new string[0];

            var found = new List<string>();
            foreach (var part in query.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                found.Add(part.ToLowerInvariant());
            return found.ToArray();
        }

        public static bool Matches(string text, string query) => Matches(text, Tokens(query));

        public static bool Matches(string text, string[] tokens)
        {
            if (tokens == null || tokens.Length == 0) return true;
            // An empty or null text fails any non-empty query.
            if (string.IsNullOrEmpty(text)) return false;

            string lower = text.ToLowerInvariant();
            foreach (var token in tokens)
                if (lower.IndexOf(token, StringComparison.Ordinal) < 0) return false;
            return true;
        }
    }
}
