/*
 * Holds user-management records: a connection test outcome, a directory person and an organization
 * configuration that names its connection methods.
 */
namespace WorkspaceAdminTools.Models;
/// <summary>
/// Each factory sets IsSuccessful to match its name and stores the message unchanged.
/// </summary>
public sealed class ConnectionTestResult { public bool IsSuccessful { get; init; } public string Message { get; init; } = string.Empty; public static ConnectionTestResult Success(string message) => new() { IsSuccessful = true, Message = message }; public static ConnectionTestResult Failure(string message) => new() { IsSuccessful = false, Message = message }; }
/// <summary>
/// ExternalId has no initializer, so it starts as null, while every other string here starts empty.
/// </summary>
public sealed class DirectoryPerson { public string ExternalId { get; set; } public string GivenName { get; set; } = string.Empty; public string FamilyName { get; set; } = string.Empty; public string DisplayName { get; set; } = string.Empty; public string Email { get; set; } = string.Empty; public string Company { get; set; } = string.Empty; public string Department { get; set; } = string.Empty; public string JobTitle { get; set; } = string.Empty; public string Phone { get; set; } = string.Empty; }
/// <summary>
/// Id gets a new Guid per instance. The path, email and GAM strings have no initializer and start
/// null. Both method properties start at ConnectionMethod's zero value.
/// </summary>
public sealed class OrganizationConfiguration { public Guid Id { get; set; } = Guid.NewGuid(); public string Name { get; set; } = string.Empty; public string PrimaryDomain { get; set; } = string.Empty; public bool IsEnabled { get; set; } = true; public ConnectionMethod DirectoryReadMethod { get; set; } public ConnectionMethod SharedContactsMethod { get; set; } public string OAuthClientPath { get; set; } public string ApiTokenPath { get; set; } public string AdminEmail { get; set; } public string GamExecutablePath { get; set; } public string GamConfigurationDirectory { get; set; } public string GamSection { get; set; } }
