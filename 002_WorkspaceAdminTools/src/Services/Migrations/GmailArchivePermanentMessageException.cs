namespace WorkspaceAdminTools.Services.Migrations;

/// <summary>
/// A message that can never be imported into the group as it is (retrying will not help); the
/// source message is kept and the message needs manual export.
/// </summary>
public sealed class GmailArchivePermanentMessageException(string message) : InvalidOperationException(message);
