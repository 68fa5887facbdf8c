namespace WorkspaceAdminTools.Services.Admin;

/// <summary>Whether an archive's chosen destination group was confirmed available.</summary>
public sealed record ArchiveAddressAvailability(bool Available, string Detail);

/// <summary>Settings for a destination group that is to be created.</summary>
public sealed record ArchiveGroupRequest(string Email, string Name, string Description, string Owner);
