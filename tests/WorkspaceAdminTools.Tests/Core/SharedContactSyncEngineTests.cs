/*
 * Drives SharedContactSyncEngine.ApplyChangesAsync against an in-memory ISharedContactTransport
 * that records every write, throws for chosen addresses and silently drops writes to others. The
 * tests show that the engine turns a create for an existing address into an update, goes on after
 * one write fails, and counts a write as done only when a later read finds it. Results are checked
 * through the Created, Updated and Verified counts and the Errors list.
 */
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Core.Sync;
using Xunit;

namespace WorkspaceAdminTools.Tests.Core;

public sealed class SharedContactSyncEngineTests
{
    // An in-memory shared-contact directory; writes to addresses in Failing throw, writes to
    // addresses in Dropped succeed but are never stored.
    private sealed class Directory : ISharedContactTransport
    {
        public List<SharedContact> Contacts { get; } = [];
        /// <summary>
        /// Compared ignoring case, so a listed address matches however the engine spells it.
        /// </summary>
        public HashSet<string> Failing { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Dropped { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each entry is the operation and the address as passed, which lets a test assert the
        /// exact write sequence.
        /// </summary>
        public List<string> Calls { get; } = [];

        /// <summary>
        /// Returns copies, so the engine cannot change stored contacts through the objects it
        /// reads.
        /// </summary>
        public Task<IReadOnlyList<SharedContact>> GetContactsAsync() =>
            Task.FromResult<IReadOnlyList<SharedContact>>(Contacts.Select(Copy).ToArray());

        public Task CreateContactAsync(SharedContact contact)
        {
            Calls.Add("create " + contact.Email);
            if (Failing.Contains(contact.Email)) throw new InvalidOperationException("quota exceeded");
            // A dropped address gets no exception and no stored contact, which only verification
            // can detect.
            if (!Dropped.Contains(contact.Email)) Contacts.Add(Copy(contact));
            return Task.CompletedTask;
        }

        public Task UpdateContactAsync(SharedContact existingContact, SharedContact requestedContact)
        {
            Calls.Add("update " + existingContact.Email);
            // Matches the existing contact's Email with exact, case-sensitive comparison before
            // storing the requested version.
            Contacts.RemoveAll(item => item.Email == existingContact.Email);
            Contacts.Add(Copy(requestedContact));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes are accepted and ignored; no test here deletes.
        /// </summary>
        public Task DeleteContactAsync(SharedContact contact) => Task.CompletedTask;

        private static SharedContact Copy(SharedContact c) => new()
        {
            Id = c.Id, Email = c.Email, DisplayName = c.DisplayName, FirstName = c.FirstName, LastName = c.LastName,
            Company = c.Company, Department = c.Department, Title = c.Title, Phone = c.Phone
        };
    }

    private static SharedContactWriteRequest Create(string email, string company = "Contoso") => new()
    {
        Operation = SharedContactOperation.Create,
        Contact = new SharedContact { Email = email, DisplayName = email, Company = company }
    };

    [Fact]
    public async Task A_create_for_an_address_that_already_exists_updates_that_contact()
    {
        var directory = new Directory();
        // The stored address differs in case from the one requested, so the engine must match
        // addresses ignoring case.
        directory.Contacts.Add(new SharedContact { Email = "Ann@Contoso.com", DisplayName = "ann@contoso.com", Title = "Old title" });

        var result = await new SharedContactSyncEngine().ApplyChangesAsync(directory, [Create("ann@contoso.com")]);

        Assert.Equal(new[] { "update Ann@Contoso.com" }, directory.Calls);
        // Zero created, one updated, and that one found again during verification.
        Assert.Equal((0, 1, 1), (result.Created, result.Updated, result.Verified));
        Assert.Empty(result.Errors);
    }

    [Fact]
    public async Task One_failing_write_is_reported_while_the_others_are_created()
    {
        var directory = new Directory();
        directory.Failing.Add("bad@contoso.com");

        var result = await new SharedContactSyncEngine().ApplyChangesAsync(directory,
            [Create("bad@contoso.com"), Create("good@contoso.com")]);

        Assert.Equal(1, result.Created);
        // An error is reported as the address, a colon, then the exception message.
        Assert.Equal("bad@contoso.com: quota exceeded", Assert.Single(result.Errors));
        Assert.Contains(directory.Contacts, item => item.Email == "good@contoso.com");
    }

    [Fact]
    public async Task A_write_that_is_not_found_afterwards_is_not_counted_as_done()
    {
        var directory = new Directory();
        directory.Dropped.Add("lost@contoso.com");

        var result = await new SharedContactSyncEngine().ApplyChangesAsync(directory, [Create("lost@contoso.com")]);

        // The create call succeeded but verification found nothing, so nothing counts as created
        // or verified and one error is reported.
        Assert.Equal((0, 0), (result.Created, result.Verified));
        Assert.Contains("not found during batch verification", Assert.Single(result.Errors));
    }
}
