/*
 * Checks raw archive message bytes for header defects and, when any are found, rewraps the message
 * so it can still be imported. Problems requires a CRLF header separator and exactly one valid
 * From, To and Date, using the Headers, TryDate and Addresses helpers that Prepare also uses.
 * Prepare returns the original bytes when nothing is wrong. Otherwise it builds a multipart
 * message with substituted or retained From, To and Date, a text explanation and the untouched
 * original as an attachment, reporting the defects through its out parameter.
 */
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;

namespace WorkspaceAdminTools.Services.Migrations;

internal static class RecoveredArchiveMime
{
    internal static string[] Problems(byte[] original)
    {
        // Latin-1 maps each byte to exactly one char, so every input decodes and string positions
        // equal byte offsets.
        string text = Encoding.Latin1.GetString(original);
        int boundary = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var problems = new List<string>();
        // A bare-LF blank line still ends the header block for the checks below. If neither
        // separator exists, the header block is empty and From, To and Date are all reported
        // missing.
        if (boundary < 0) { boundary = text.IndexOf("\n\n", StringComparison.Ordinal); problems.Add("RFC 822 header separator or CRLF line endings invalid"); }
        string headers = boundary < 0 ? "" : text[..boundary];
        // Once every CRLF pair is removed, any lone CR or LF left in the header block means the
        // line endings are mixed.
        if (headers.Replace("\r\n", "").Contains('\n') || headers.Replace("\r\n", "").Contains('\r')) { problems.Add("Header line endings invalid"); }
        var parsed = Headers(headers);
        foreach (string name in new[] { "From", "To", "Date" })
        {
            if (!parsed.TryGetValue(name, out List<string>? values) || values.Count == 0 || string.IsNullOrWhiteSpace(values[0])) { problems.Add(name + " missing or empty"); continue; }
            // Exactly one occurrence is required, so two From lines fail even if both parse.
            if (values.Count != 1 || (name == "Date" ? !TryDate(values[0]) : !Addresses(values[0]))) { problems.Add(name + " invalid, unsupported or duplicated"); }
        }
        return problems.ToArray();
    }
    /// <summary>
    /// Maps header names, case-insensitively, to all their values in order, unfolding lines that
    /// start with a space or tab onto the previous value. For example, "Subject: a" followed by
    /// "\tb" yields "a b".
    /// </summary>
    private static Dictionary<string, List<string>> Headers(string text)
    {
        var headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        string? current = null;
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
        {
            if ((line.StartsWith(' ') || line.StartsWith('\t')) && current != null) { headers[current][^1] += " " + line.Trim(); continue; }
            // A line with no colon, or with a colon at position 0, clears current, so any
            // continuation lines after it are dropped.
            int separator = line.IndexOf(':'); current = separator > 0 ? line[..separator] : null;
            if (current != null)
            {
                if (!headers.TryGetValue(current, out List<string>? values)) { headers[current] = values = []; }
                values.Add(line[(separator + 1)..].Trim());
            }
        }
        return headers;
    }
    /// <summary>
    /// Removes the innermost parenthesized comments on each pass, for up to eight passes, then
    /// parses with the invariant culture, so "... +0000 (UTC)" is read as "... +0000".
    /// </summary>
    private static bool TryDate(string value)
    {
        string result = value;
        for (int iteration = 0; iteration < 8 && result.Contains('('); iteration++)
        {
            string next = System.Text.RegularExpressions.Regex.Replace(result, @"\([^()]*\)", " ");
            if (next == result) { break; } result = next;
        }
        return DateTimeOffset.TryParse(result.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out _);
    }
    /// <summary>
    /// Accepts a comma-separated list only if it parses and every address contains '@'. A CR, LF or
    /// NUL anywhere rejects the value before parsing.
    /// </summary>
    private static bool Addresses(string value)
    {
        if (value.IndexOfAny(['\r', '\n', '\0']) >= 0) { return false; }
        try { var parsed = new MailAddressCollection { value }; return parsed.Count > 0 && parsed.All(a => a.Address.Contains('@')); }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return false; }
    }

    internal static byte[] Prepare(
        byte[] original,
        string source,
        string group,
        string id,
        long? internalDate,
        out string? diagnostics)
    {
        // The limit is 25 × 1024 × 1024 = 26,214,400 bytes. An empty input is also rejected as
        // permanent.
        if (original.Length == 0 || original.Length > 25 * 1024 * 1024)
        {
            throw new GmailArchivePermanentMessageException(
                "Original MIME is empty or exceeds the 25 MB Groups limit; the source was preserved.");
        }
        string[] problems = Problems(original);
        diagnostics = problems.Length == 0 ? null : string.Join("; ", problems);
        if (diagnostics == null)
        {
            return original;
        }

        string originalHash = Convert.ToHexString(SHA256.HashData(original));
        // The ID hashes source, group, id and content hash together, so identical inputs always
        // yield the same Message-ID and MIME boundary.
        string recoveryId = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(source + "\n" + group + "\n" + id + "\n" + originalHash))).ToLowerInvariant();
        DateTimeOffset originalDate = DateTimeOffset.UnixEpoch;
        bool knownDate = false;
        // internalDate is in Unix milliseconds. A value outside DateTimeOffset's range is ignored,
        // leaving the epoch date with knownDate false.
        if (internalDate is { } timestamp)
        {
            try
            {
                originalDate = DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
                knownDate = true;
            }
            catch (ArgumentOutOfRangeException) { }
        }

        // A fallback address must be exactly one address, hence the comma test. Otherwise a fixed
        // .invalid address is used.
        string safeSource = Addresses(source) && !source.Contains(',') ? source : "recovered@archive.invalid";
        string safeGroup = Addresses(group) && !group.Contains(',') ? group : "archive@archive.invalid";
        // Unlike Problems, this locates the header block after converting CRLF to LF, so messages
        // with bare-LF separators still have their headers read.
        string originalText = Encoding.Latin1.GetString(original).Replace("\r\n", "\n");
        int boundary = originalText.IndexOf("\n\n", StringComparison.Ordinal);
        Dictionary<string, List<string>> headers = Headers(boundary < 0 ? "" : originalText[..boundary]);
        var metadataActions = new List<string>();
        // Keeps a header only if it occurs once, consists entirely of printable ASCII (0x20 to
        // 0x7E) and passes the validator. Each decision is recorded for the explanation text.
        string Choose(string name, Func<string, bool> valid, string fallback, string description)
        {
            if (headers.TryGetValue(name, out List<string>? values) && values.Count == 1
                && values[0].All(c => c >= 0x20 && c <= 0x7E) && valid(values[0]))
            {
                metadataActions.Add(name + " retained from original metadata.");
                return values[0];
            }
            metadataActions.Add(name + " substituted: " + description + ".");
            return fallback;
        }
        safeSource = Choose("From", Addresses, safeSource,
            "source mailbox (or archive recovery address if unavailable)");
        safeGroup = Choose("To", Addresses, safeGroup, "archive destination");
        string safeDate = Choose("Date", TryDate,
            originalDate.UtcDateTime.ToString("r", CultureInfo.InvariantCulture),
            knownDate ? "Gmail internalDate" : "1970-01-01 UTC; original date unknown");
        // Base64 text never contains '-', so no line inside either encoded part can equal a "--"
        // boundary line.
        string boundaryText = "wat-recovered-" + recoveryId;
        string explanation =
            "WAT recovered archive item. The attached original.eml contains the exact original bytes and attachments.\r\n" +
            "Original metadata problems: " + diagnostics + ".\r\n" +
            string.Join("\r\n", metadataActions) + "\r\n" +
            "Original SHA-256: " + originalHash + "\r\n";
        string wrapper =
            "From: " + safeSource + "\r\n" +
            "To: " + safeGroup + "\r\n" +
            "Date: " + safeDate + "\r\n" +
            "Message-ID: <wat-recovered-" + recoveryId + "@archive.invalid>\r\n" +
            "Subject: [Recovered archive item] Original email attached\r\n" +
            "X-WAT-Recovery: metadata-substituted; original-attached\r\n" +
            "MIME-Version: 1.0\r\n" +
            "Content-Type: multipart/mixed; boundary=\"" + boundaryText + "\"\r\n\r\n" +
            "--" + boundaryText + "\r\n" +
            "Content-Type: text/plain; charset=utf-8\r\n" +
            "Content-Transfer-Encoding: base64\r\n\r\n" +
            Convert.ToBase64String(Encoding.UTF8.GetBytes(explanation), Base64FormattingOptions.InsertLineBreaks) + "\r\n" +
            "--" + boundaryText + "\r\n" +
            "Content-Type: application/octet-stream; name=\"original.eml\"\r\n" +
            "Content-Disposition: attachment; filename=\"original.eml\"\r\n" +
            "Content-Transfer-Encoding: base64\r\n\r\n" +
            Convert.ToBase64String(original, Base64FormattingOptions.InsertLineBreaks) + "\r\n" +
            "--" + boundaryText + "--\r\n";
        byte[] prepared = Encoding.ASCII.GetBytes(wrapper);
        // Base64 with line breaks grows the attachment by roughly 1.37 times, so originals above
        // about 19 million bytes pass the first check but fail here.
        if (prepared.Length > 25 * 1024 * 1024)
        {
            throw new GmailArchivePermanentMessageException(
                "Recovery required (" + diagnostics + "), but preserving the original as an attachment exceeds the 25 MB Groups limit. The source was preserved; manual export is required.");
        }
        return prepared;
    }
}
