using System;
using System.Collections.Generic;

namespace Haruspis.Services;

/// <summary>
/// Utility for sanitizing XML/CSS inputs before XDocument parsing.
/// </summary>
public static class XmlSanitizer
{
    /// <summary>
    /// For example, "a &amp; b" becomes "a &amp;amp; b", while "&amp;amp;" and "&amp;#38;" stay
    /// unchanged.
    /// </summary>
    public static string Sanitize(string xml)
    {
        // Null, empty or whitespace-only input is returned as is.
        if (string.IsNullOrWhiteSpace(xml)) return xml;

        var placeholders = new List<string>();

        // 1. Set CDATA blocks aside so their contents are left untouched
        var sanitized = System.Text.RegularExpressions.Regex
            .Replace(
                xml,
                @"<!\[CDATA\[(.*?)\]\]>",
                match =>
                {
                    placeholders.Add(match.Value);
                    // The token holds no '&', so the escaping step leaves it alone, and its number
                    // indexes placeholders for the restore step.
                    return $"__CDATA_PLACEHOLDER_{placeholders.Count - 1}__";
                },
                System.Text.RegularExpressions.RegexOptions.Singleline);

        // 2. Escape unescaped '&' characters not part of valid XML entities (to prevent XDocument parsing crashes)
        // Regex matches & NOT followed by letter/# followed by alphanumeric chars and semicolon
        sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, "&(?![a-zA-Z#][a-zA-Z0-9]*;)", "&amp;");

        // 3. Restore the original CDATA blocks
        sanitized = System.Text.RegularExpressions.Regex
            .Replace(
                sanitized,
                @"__CDATA_PLACEHOLDER_(\d+)__",
                match =>
                {
                    // Placeholder-shaped text whose number is out of range is kept as written.
                    if (!int.TryParse(match.Groups[1].Value, out var index) || index < 0 || index >= placeholders.Count)
                        return match.Value;
                    return placeholders[index];
                });
        return sanitized;
    }
}
