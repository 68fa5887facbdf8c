/*
 * Pairs a requested operation with the desired contact values.
 */
namespace WorkspaceAdminTools.Core.Models;

public sealed class SharedContactWriteRequest
{
    public SharedContactOperation Operation { get; init; }

    public SharedContact Contact { get; init; } = new();
}
