/*
 * Turns CSV text into a set of group email addresses with duplicates removed regardless of case.
 * The first row is read as a header, and a cell matching a known email column name picks the
 * column. Otherwise, a single-column file is treated as having no header, so its first row is
 * data. Each address is trimmed and blanks are skipped. Any malformed address or short row aborts
 * the whole import with InvalidDataException.
 */
using Microsoft.VisualBasic.FileIO;
using System.Net.Mail;

namespace WorkspaceAdminTools.Services.Admin;

internal static class GroupDeletionImport
{
    internal static string[] Parse(string csv)
    {
        using var reader = new StringReader(csv);
        using var parser = new TextFieldParser(reader)
        {
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = true
        };
        parser.SetDelimiters(",");
        var header = parser.ReadFields();
        // Empty input has no header row and yields an empty array.
        if (header == null)
            return [];

        var column = Array.FindIndex(
            header,
            x => new[] { "email", "group email", "groupemail", "email address" }
                     .Contains(x.Trim().ToLowerInvariant()));
        var detected = column >= 0;
        if (!detected)
        {
            if (header.Length != 1)
                throw new InvalidDataException(
                    "CSV files with several columns need an Email column.");
            column = 0;
        }

        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string[] fields)
        {
            if (fields.Length <= column)
                throw new InvalidDataException(
                    "A CSV row is missing its email address.");

            var address = fields[column].Trim();
            if (address.Length == 0)
                return;

            if (!MailAddress.TryCreate(address, out var parsed) ||
                parsed.Address != address ||
                !address.Contains('@') ||
                address.Any(char.IsWhiteSpace))
                throw new InvalidDataException(
                    $"Invalid email address: {address}");

            result.Add(address);
        }

        if (!detected)
            Add(header);

        while (!parser.EndOfData)
            Add(parser.ReadFields()!);

        return result.ToArray();
    }
}
