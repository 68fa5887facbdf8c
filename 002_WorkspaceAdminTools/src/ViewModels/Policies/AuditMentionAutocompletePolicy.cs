/*
 * Reads the text typed after the last '@' as a mention query, and replaces that fragment with a
 * trimmed, lower-cased email plus a space.
 */
using System;
using System.Linq;

namespace WorkspaceAdminTools.ViewModels.Policies;

public static class AuditMentionAutocompletePolicy
{
    public static string? Query(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var at = text.LastIndexOf('@');
        if (at < 0) return null;
        var query = text[(at + 1)..];
        // Whitespace, comma or semicolon after the '@' ends the mention, e.g. "to @ann" gives
        // "ann" but "@ann b" gives null.
        return query.Any(char.IsWhiteSpace) || query.Contains(',') || query.Contains(';') ? null : query;
    }

    public static string Apply(string text, string email)
    {
        var at = text.LastIndexOf('@');
        return at < 0 ? text : text[..at] + '@' + email.Trim().ToLowerInvariant() + ' ';
    }
}
