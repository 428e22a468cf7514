/*
 * Turns a typed page selection into a sorted, duplicate-free list of 1-based page numbers, checked
 * against the document's page count. Parse splits the text on commas and reads each piece as a
 * single page, checked by ParsePage and AddPage, or as a dash range with optional open ends. All
 * pages gather in one SortedSet. Bad input throws FormatException with a German message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JALDERO.PdfDirekt.Utilities
{
    public static class PageRangeParser
    {
        public static IReadOnlyList<int> Parse(string? input, int pageCount)
        {
            // With no pages, any input yields an empty list, even empty or malformed input.
            if (pageCount <= 0) return Array.Empty<int>();
            var text = (input ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text)) throw new FormatException("Bitte einen Seitenbereich eingeben, z. B. 1-3,5,8-10.");
            if (text.Equals("alle", StringComparison.OrdinalIgnoreCase) || text == "*") return Enumerable.Range(1, pageCount).ToArray();

            var selected = new SortedSet<int>();
            // Empty pieces are dropped, so "1,,3" reads as 1 and 3, while "," alone leaves the set
            // empty and fails later.
            foreach (var piece in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var compact = piece.Replace(" ", string.Empty);
                if (!compact.Contains('-'))
                {
                    AddPage(ParsePage(compact), pageCount, selected);
                    continue;
                }

                var separator = compact.IndexOf('-');
                // A second dash rejects pieces such as "1-2-3". Because a dash always marks a
                // range, "-1" reads as the range 1 to 1, not as a negative page.
                if (separator != compact.LastIndexOf('-')) throw new FormatException("Ungültiger Bereich: " + piece);
                var leftText = compact[..separator];
                var rightText = compact[(separator + 1)..];
                // Missing ends default to the document bounds: with 10 pages, "8-" gives 8 to 10,
                // "-2" gives 1 to 2, and "-" alone gives every page.
                int first = string.IsNullOrEmpty(leftText) ? 1 : ParsePage(leftText);
                int last = string.IsNullOrEmpty(rightText) ? pageCount : ParsePage(rightText);
                if (first > last) throw new FormatException("Der Bereich " + piece + " läuft rückwärts.");
                if (first < 1 || last > pageCount) throw new FormatException($"Der Bereich {piece} liegt außerhalb der vorhandenen {pageCount} Seiten.");
                for (int page = first; page <= last; page++) selected.Add(page);
            }
            if (selected.Count == 0) throw new FormatException("Es wurde keine gültige Seite gefunden.");
            return selected.ToArray();
        }

        private static int ParsePage(string? value)
        {
            if (!int.TryParse(value, out int page) || page < 1) throw new FormatException("Ungültige Seitenzahl: " + value);
            return page;
        }

        private static void AddPage(int page, int pageCount, ISet<int> selected)
        {
            if (page > pageCount) throw new FormatException($"Seite {page} existiert nicht. Das Dokument hat {pageCount} Seiten.");
            selected.Add(page);
        }
    }
}
