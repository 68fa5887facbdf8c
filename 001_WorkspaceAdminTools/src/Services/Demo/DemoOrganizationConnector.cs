/*
 * Serves simulated directory users, shared contacts and calendar free/busy rules from in-memory
 * demo state instead of an external service. The State property looks up the data through
 * DemoModeRuntime on every access, by a normalized organization key, so connectors built with
 * equivalent keys share one set of data. Reads first pass DemoModeRuntime.EnsureOperationAvailable
 * and writes first pass EnsureOrganizationWriteAllowed. Reads return copies and writes store
 * copies, so callers never hold references into the stored records. Batch contact pushes go
 * through SharedContactSyncEngine with this connector passed as its target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Core.Sync;

namespace WorkspaceAdminTools.Services.Demo;

internal sealed class DemoOrganizationConnector
    : IOrganizationConnector, ISharedContactTransport, ICalendarSharingConnector
{
    /// <summary>
    /// Stored already normalized, or replaced by the runtime's default key when blank.
    /// </summary>
    private readonly string _organizationKey;
    /// <summary>
    /// No reference is cached, so every use reflects whatever state the runtime currently holds for
    /// the key.
    /// </summary>
    private DemoOrganizationState State => DemoModeRuntime.ForOrganization(_organizationKey);

    /// <summary>
    /// A null, empty or whitespace key falls back to DemoModeRuntime.OrganizationKey; any other key
    /// is trimmed and lower-cased, so " Demo.Test " and "demo.test" reach the same state.
    /// </summary>
    public DemoOrganizationConnector(string organizationKey) =>
        _organizationKey = string.IsNullOrWhiteSpace(organizationKey)
            ? DemoModeRuntime.OrganizationKey
            : organizationKey.Trim().ToLowerInvariant();

    public bool SupportsCalendarAcl => true;

    public Task<ConnectionResult> TestConnectionAsync()
    {
        DemoModeRuntime.EnsureOperationAvailable(false);
        // The customer id is built from the domain, so "demo.test" gives "DEMO-DEMO-TEST"; First()
        // throws if the state has no personas.
        return Task.FromResult(new ConnectionResult
        {
            State = ConnectionState.Connected,
            Message = "Simulated connection succeeded. No external service was contacted.",
            Domain = State.Domain,
            CustomerId = "DEMO-" + State.Domain.ToUpperInvariant().Replace('.', '-'),
            AuthenticatedUser = State.Personas.First().Email,
            CheckedAt = DateTimeOffset.Now
        });
    }

    public Task<IReadOnlyList<DirectoryUser>> GetUsersAsync()
    {
        DemoModeRuntime.EnsureOperationAvailable(false);
        // Each user is copied field by field, so edits to the returned objects leave the demo
        // state unchanged.
        return Task.FromResult<IReadOnlyList<DirectoryUser>>(State.Users.Select(Clone).ToArray());
    }

    public Task<IReadOnlyList<SharedContact>> GetSharedContactsAsync() => GetContactsAsync();

    public Task<IReadOnlyList<SharedContact>> GetContactsAsync()
    {
        DemoModeRuntime.EnsureOperationAvailable(false);
        return Task.FromResult<IReadOnlyList<SharedContact>>(State.SharedContacts.Select(Clone).ToArray());
    }

    public async Task PushSharedContactsAsync(IReadOnlyList<SharedContact> contacts)
    {
        // Every contact is sent as an update; the engine creates one the target does not hold yet,
        // since it takes the operation from its own lookup.
        var changes = contacts.Select(contact => new SharedContactWriteRequest
        {
            Operation = SharedContactOperation.Update,
            Contact = contact
        }).ToArray();
        // The batch result is checked here because the engine reports failures as counts and
        // messages rather than by throwing.
        var result = await ApplySharedContactChangesAsync(changes);
        if (result.Failed > 0)
        {
            // All error messages are joined into one exception, one per line.
            throw new InvalidOperationException(string.Join(Environment.NewLine, result.Errors));
        }
    }

    public Task<SharedContactWriteResult> ApplySharedContactChangesAsync(
        IReadOnlyList<SharedContactWriteRequest> changes,
        IProgress<SharedContactSyncProgress>? progress = null)
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        // This connector is handed to the engine as the target of the changes.
        return new SharedContactSyncEngine().ApplyChangesAsync(this, changes, null);
    }

    public Task CreateContactAsync(SharedContact contact)
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        // A contact with a blank Id gets a generated "DEMO-CONTACT-" id; any given Id is kept as
        // is.
        State.SharedContacts.Add(CloneWithId(contact, string.IsNullOrWhiteSpace(contact.Id) ? $"DEMO-CONTACT-{Guid.NewGuid():N}" : contact.Id));
        return Task.CompletedTask;
    }

    public Task UpdateContactAsync(
        SharedContact existingContact,
        SharedContact requestedContact)
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        // A stored contact matches on equal Id or on an email that is equal ignoring case; the
        // first match wins, and no match throws.
        var existing = State.SharedContacts.FirstOrDefault(contact =>
            contact.Id == existingContact.Id
            || contact.Email.Equals(existingContact.Email, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("The simulated contact no longer exists.");
        var index = State.SharedContacts.IndexOf(existing);
        // The entry is replaced at its own position and keeps the stored Id, so a differing Id on
        // the requested contact is ignored.
        State.SharedContacts[index] = CloneWithId(requestedContact, existing.Id);
        return Task.CompletedTask;
    }

    public Task DeleteSharedContactAsync(SharedContact contact) => DeleteContactAsync(contact);

    public Task DeleteContactAsync(SharedContact contact)
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        // Every contact matching by Id or by email ignoring case is removed, so one call can
        // remove several entries; removing nothing is not an error.
        State.SharedContacts.RemoveAll(item =>
            item.Id == contact.Id
            || item.Email.Equals(contact.Email, StringComparison.OrdinalIgnoreCase));
        return Task.CompletedTask;
    }

    public Task DisconnectAsync() => Task.CompletedTask;

    public Task<CalendarFreeBusyResult> GetFreeBusyAccessAsync(string userEmail, string destinationDomain)
    {
        DemoModeRuntime.EnsureOperationAvailable(false);
        // Only membership of the normalized user and domain pair decides the status.
        var enabled = State.CalendarFreeBusyRules.Contains(RuleKey(userEmail, destinationDomain));
        return Task.FromResult(CalendarResult(enabled
            ? CalendarFreeBusyStatus.Enabled
            : CalendarFreeBusyStatus.NotConfigured, userEmail, destinationDomain,
            enabled ? "Free/busy sharing is enabled in Demo Mode." : "Free/busy sharing is not configured in Demo Mode."));
    }

    public Task<CalendarFreeBusyResult> EnsureFreeBusyAccessAsync(
        string userEmail,
        string destinationDomain,
        bool suppressNotifications = true)
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        // The rule set reports whether the key was new, which separates Enabled from
        // AlreadyEnabled.
        var added = State.CalendarFreeBusyRules.Add(RuleKey(userEmail, destinationDomain));
        return Task.FromResult(CalendarResult(added
            ? CalendarFreeBusyStatus.Enabled
            : CalendarFreeBusyStatus.AlreadyEnabled, userEmail, destinationDomain,
            added ? "Free/busy sharing was enabled (simulated)." : "Free/busy sharing was already enabled."));
    }

    public Task<CalendarFreeBusyResult> RemoveManagedFreeBusyAccessAsync(string userEmail, string destinationDomain, string aclRuleId)
    {
        DemoModeRuntime.EnsureOrganizationWriteAllowed();
        // Removed is reported even when no matching rule existed; the aclRuleId argument plays no
        // part in the lookup.
        State.CalendarFreeBusyRules.Remove(RuleKey(userEmail, destinationDomain));
        return Task.FromResult(CalendarResult(CalendarFreeBusyStatus.Removed, userEmail, destinationDomain,
            "Free/busy sharing was removed (simulated)."));
    }

    private static string RuleKey(string email, string domain) => $"{email.Trim().ToLowerInvariant()}|{domain.Trim().ToLowerInvariant()}";

    /// <summary>
    /// The ACL id comes from HashCode.Combine, which .NET seeds per process, so the same pair can
    /// get a different id after a restart. Only NotConfigured yields an empty role and no managed
    /// flag.
    /// </summary>
    private static CalendarFreeBusyResult CalendarResult(
        CalendarFreeBusyStatus status,
        string email,
        string domain,
        string message) => new()
        {
            Status = status,
            CalendarId = email,
            AclRuleId = $"DEMO-ACL-{Math.Abs(HashCode.Combine(email, domain))}",
            Role = status == CalendarFreeBusyStatus.NotConfigured ? string.Empty : "freeBusyReader",
            ManagedByWorkspaceAdminTools = status != CalendarFreeBusyStatus.NotConfigured,
            Message = message,
            Timestamp = DateTimeOffset.UtcNow
        };

    /// <summary>
    /// Copies every listed property into a new object, keeping stored users apart from the returned
    /// ones.
    /// </summary>
    private static DirectoryUser Clone(DirectoryUser source) => new()
    {
        Id = source.Id,
        Email = source.Email,
        FirstName = source.FirstName,
        LastName = source.LastName,
        DisplayName = source.DisplayName,
        Title = source.Title,
        Department = source.Department,
        Phone = source.Phone,
        OrganizationalUnit = source.OrganizationalUnit,
        LastLogin = source.LastLogin,
        IsEnrolledInTwoStepVerification = source.IsEnrolledInTwoStepVerification,
        Suspended = source.Suspended
    };

    private static SharedContact Clone(SharedContact source) => CloneWithId(source, source.Id);

    /// <summary>
    /// Used both to copy with the same Id and to store a contact under a chosen Id.
    /// </summary>
    private static SharedContact CloneWithId(SharedContact source, string id) => new()
    {
        Id = id,
        Email = source.Email,
        DisplayName = source.DisplayName,
        FirstName = source.FirstName,
        LastName = source.LastName,
        Company = source.Company,
        Department = source.Department,
        Title = source.Title,
        Phone = source.Phone
    };
}
