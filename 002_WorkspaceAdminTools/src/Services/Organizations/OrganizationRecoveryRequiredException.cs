/*
 * Signals that an organization for the given domain already exists but the current Google account
 * cannot access it, so no duplicate was created. Domain holds the value passed to the constructor,
 * which also appears in the message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.Services.Organizations;

public sealed class OrganizationRecoveryRequiredException : InvalidOperationException
{
    public OrganizationRecoveryRequiredException(string domain, Exception? innerException = null)
        : base($"A Workspace Admin Tools organization already exists for {domain}, but this Google account does not currently have access to it. Use organization recovery or ask an existing Owner to invite this account. A duplicate organization was not created.", innerException)
    {
        Domain = domain;
    }

    public string Domain { get; }
}
