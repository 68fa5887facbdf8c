/*
 * Works out which configured JSON credential file is a Google service-account key, and reads
 * project ids from credential files. Resolve tests CalendarServiceAccountPath first and
 * CredentialsPath second, using IsServiceAccountFile for each test. GetProjectId accepts either a
 * key file or an OAuth client file. Blank, missing, unreadable or malformed files produce false or
 * an empty string instead of throwing.
 */
using System.IO;
using System.Text.Json;

namespace WorkspaceAdminTools.Core.Configuration;

public static class ServiceAccountCredentialPathResolver
{
    public static string Resolve(ConnectorConfiguration configuration)
    {
        // When both paths point to service-account files, the calendar path is returned. When
        // neither qualifies, the result is an empty string.
        if (IsServiceAccountFile(configuration.CalendarServiceAccountPath))
        {
            return configuration.CalendarServiceAccountPath;
        }

        return IsServiceAccountFile(configuration.CredentialsPath)
            ? configuration.CredentialsPath
            : string.Empty;
    }

    public static bool IsServiceAccountFile(string? path)
    {
        // Blank or missing paths are rejected before any read.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            // A file qualifies only if its root object has a "type" property whose value equals
            // service_account, compared without regard to case.
            return document.RootElement.TryGetProperty("type", out JsonElement type) &&
                   string.Equals(type.GetString(), "service_account",
                       StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static string GetProjectId(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return string.Empty;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = document.RootElement;
            // A project_id at the root is used first. Otherwise the method looks for a nested
            // project_id under "installed" and then under "web", in that order.
            if (root.TryGetProperty("project_id", out JsonElement projectId))
            {
                return projectId.GetString() ?? string.Empty;
            }

            foreach (string propertyName in new[] { "installed", "web" })
            {
                if (root.TryGetProperty(propertyName, out JsonElement client) &&
                    client.TryGetProperty("project_id", out projectId))
                {
                    return projectId.GetString() ?? string.Empty;
                }
            }
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or UnauthorizedAccessException)
        {
        }

        // The method reaches this line when no project_id is found or when a read or parse error
        // was caught.
        return string.Empty;
    }
}
