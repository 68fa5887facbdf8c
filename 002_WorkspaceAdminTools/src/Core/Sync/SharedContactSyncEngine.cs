/*
 * Applies a list of shared-contact writes through an ISharedContactTransport and checks each one
 * by reading the contacts back. ApplyChangesAsync loads the current contacts once into a map keyed
 * by normalized email, compares each request with that map, and skips requests that already match
 * on the compared fields. The remaining requests are written four at a time. After each batch, one
 * fresh read verifies every successful write, and each outcome is recorded in a
 * SharedContactWriteResult as counters, error text and a SyncChangeRecord. DeleteContactAsync
 * deletes one contact and confirms its email is gone. The private helpers share one
 * mismatch-message format, which GetMismatchField parses back.
 */
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Models.History;

namespace WorkspaceAdminTools.Core.Sync;

/// <summary>
/// Progress snapshot for one request. Email is the request's email, which can be blank for requests
/// rejected for having none.
/// </summary>
public sealed record SharedContactSyncProgress(
    string Email,
    int Completed,
    int Total)
{
    /// <summary>
    /// Completed as a share of Total, clamped to 0–100; a Total of 0 gives 0 instead of dividing by
    /// zero. Example: 3 of 8 gives 3 * 100 / 8 = 37.5.
    /// </summary>
    public double Percentage =>
        Total > 0
            ? Math.Clamp(Completed * 100d / Total, 0d, 100d)
            : 0d;
}

/// <summary>
/// Has no fields, so no state carries over between calls; each call works only on the transport and
/// arguments it is given.
/// </summary>
public sealed class SharedContactSyncEngine
{
    /// <summary>
    /// Write and verification failures never throw; each one becomes an entry in Errors. A null
    /// argument or a failure of the first GetContactsAsync call does propagate. Each request
    /// reports progress once when it is examined and once when its outcome is recorded, so
    /// Completed ends at changes.Count.
    /// </summary>
    public async Task<SharedContactWriteResult> ApplyChangesAsync(
        ISharedContactTransport transport,
        IReadOnlyList<SharedContactWriteRequest> changes,
        IProgress<SharedContactSyncProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(changes);

        var result = new SharedContactWriteResult();
        // This single read is the baseline for every batch; later batches see newer state only
        // through the assignments made after a successful verification.
        var contacts = await transport.GetContactsAsync();
        // Contacts with a blank email are dropped. When several contacts share a normalized email,
        // only the first one returned is kept, and that contact is the one compared and updated.
        var contactsByEmail = contacts
            .Where(contact => !string.IsNullOrWhiteSpace(contact.Email))
            .GroupBy(contact => NormalizeEmail(contact.Email), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var completed = 0;

        // Batches of four: 10 requests give offsets 0, 4 and 8 and batches of 4, 4 and 2. Each
        // batch is fully written and verified before the next one starts.
        for (var offset = 0; offset < changes.Count; offset += 4)
        {
            var batch = changes
                .Skip(offset)
                .Take(4)
                .ToArray();
            // Requests that need a write, carried to the reporting loop with their lookup result,
            // map key, chosen operation and the mismatches found before writing.
            var batchWork = new List<(
                SharedContactWriteRequest Request,
                SharedContact? ExistingContact,
                string NormalizedEmail,
                SharedContactOperation Operation,
                List<string> ExpectedMismatches)>();

            // Every request in a batch is checked against the map before any of that batch's
            // writes. Two requests with the same email in one batch therefore see the same
            // existing contact, and both are written.
            foreach (var request in batch)
            {
                var desired = request.Contact;
                progress?.Report(new SharedContactSyncProgress(
                    desired.Email,
                    completed,
                    changes.Count));

                // A blank email can be neither matched nor verified. It counts as a failure
                // through Errors but adds no SyncChangeRecord.
                if (string.IsNullOrWhiteSpace(desired.Email))
                {
                    result.Errors.Add("A contact was skipped because it had no email address.");
                    completed++;
                    progress?.Report(new SharedContactSyncProgress(
                        desired.Email,
                        completed,
                        changes.Count));
                    continue;
                }

                var normalizedEmail = NormalizeEmail(desired.Email);
                contactsByEmail.TryGetValue(normalizedEmail, out var existingContact);
                // With no existing contact there is nothing to compare, so the empty list here
                // means "create", not "unchanged".
                var expectedMismatches = existingContact is null
                    ? new List<string>()
                    : GetContactMismatches(existingContact, desired);

                // Only Email, Display name, Department and Title are compared, so a request that
                // differs only in Phone, Company or the name parts is skipped without a write. A
                // skip raises both Skipped and Verified.
                if (existingContact is not null && expectedMismatches.Count == 0)
                {
                    result.Skipped++;
                    result.Verified++;
                    result.Changes.Add(new SyncChangeRecord
                    {
                        Email = desired.Email,
                        DisplayName = desired.DisplayName,
                        Action = "Skipped",
                        ChangedFields = string.Empty,
                        PreviousValues = FormatContactValues(existingContact),
                        NewValues = FormatContactValues(desired),
                        Verified = true,
                        Error = string.Empty
                    });
                    completed++;
                    progress?.Report(new SharedContactSyncProgress(
                        desired.Email,
                        completed,
                        changes.Count));
                    continue;
                }

                // The operation comes from the lookup: Create when no contact has this email,
                // Update otherwise. The request's own Operation is not read.
                batchWork.Add((
                    request,
                    existingContact,
                    normalizedEmail,
                    existingContact is null
                        ? SharedContactOperation.Create
                        : SharedContactOperation.Update,
                    expectedMismatches));
            }

            // All writes in the batch run at once, and each exception is caught inside its own
            // task. Task.WhenAll therefore never faults, and every item comes back, in batch
            // order, with its error or null.
            var writeResults = await Task.WhenAll(batchWork.Select(async item =>
            {
                Exception? error = null;
                try
                {
                    if (item.Operation == SharedContactOperation.Create)
                    {
                        await transport.CreateContactAsync(item.Request.Contact);
                    }
                    else
                    {
                        // Update is given the stored contact found by the lookup along with the
                        // desired values.
                        await transport.UpdateContactAsync(
                            item.ExistingContact!,
                            item.Request.Contact);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                return (
                    item.Request,
                    item.ExistingContact,
                    item.NormalizedEmail,
                    item.Operation,
                    item.ExpectedMismatches,
                    Error: error);
            }));
            Dictionary<string, SharedContact>? verifiedByEmail = null;
            Exception? refreshError = null;

            // One read verifies the whole batch. It is skipped when every write failed, which
            // leaves verifiedByEmail null; every item then leaves through the first error branch
            // before that map is used.
            if (writeResults.Any(item => item.Error is null))
            {
                try
                {
                    var refreshedContacts = await transport.GetContactsAsync();
                    // Built exactly like the baseline map, so keys and duplicate handling line up
                    // with each item's NormalizedEmail.
                    verifiedByEmail = refreshedContacts
                        .Where(contact => !string.IsNullOrWhiteSpace(contact.Email))
                        .GroupBy(
                            contact => NormalizeEmail(contact.Email),
                            StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(
                            group => group.Key,
                            group => group.First(),
                            StringComparer.OrdinalIgnoreCase);
                }
                catch (Exception ex)
                {
                    refreshError = ex;
                }
            }

            // Each item ends in exactly one branch, adds one change record and increments
            // completed once. Only the last branch counts toward Created or Updated.
            foreach (var item in writeResults)
            {
                var desired = item.Request.Contact;

                // The write threw. The record lists the fields that were expected to change, or
                // "New contact" for a create.
                if (item.Error is not null)
                {
                    var message = $"{desired.Email}: {item.Error.Message}";
                    result.Errors.Add(message);
                    result.Changes.Add(new SyncChangeRecord
                    {
                        Email = desired.Email,
                        DisplayName = desired.DisplayName,
                        Action = item.Operation == SharedContactOperation.Create
                            ? "Create"
                            : "Update",
                        ChangedFields = item.ExistingContact is null
                            ? "New contact"
                            : string.Join(
                                ", ",
                                item.ExpectedMismatches.Select(GetMismatchField)),
                        PreviousValues = item.ExistingContact is null
                            ? string.Empty
                            : FormatContactValues(item.ExistingContact),
                        NewValues = FormatContactValues(desired),
                        Verified = false,
                        Error = message
                    });
                    completed++;

                    progress?.Report(new SharedContactSyncProgress(
                        desired.Email,
                        completed,
                        changes.Count));

                    continue;
                }

                // The write succeeded but could not be checked, so it is reported as an error and
                // counted in Failed, not in Created or Updated.
                if (refreshError is not null)
                {
                    var message = $"{desired.Email}: The operation completed, but batch verification could not refresh contacts: {refreshError.Message}";
                    result.Errors.Add(message);
                    result.Changes.Add(new SyncChangeRecord
                    {
                        Email = desired.Email,
                        DisplayName = desired.DisplayName,
                        Action = item.Operation == SharedContactOperation.Create ? "Create" : "Update",
                        ChangedFields = item.ExistingContact is null
                            ? "New contact"
                            : string.Join(", ", item.ExpectedMismatches.Select(GetMismatchField)),
                        PreviousValues = item.ExistingContact is null
                            ? string.Empty
                            : FormatContactValues(item.ExistingContact),
                        NewValues = FormatContactValues(desired),
                        Verified = false,
                        Error = message
                    });
                    completed++;

                    progress?.Report(new SharedContactSyncProgress(
                        desired.Email,
                        completed,
                        changes.Count));

                    continue;
                }

                // verifiedByEmail is non-null here because this item's write succeeded and the
                // refresh did not throw.
                verifiedByEmail!.TryGetValue(item.NormalizedEmail, out var verifiedContact);

                // A write that reported success but whose email is missing from the fresh read is
                // treated as failed.
                if (verifiedContact is null)
                {
                    var message = $"{desired.Email}: The operation completed, but the contact was not found during batch verification.";
                    result.Errors.Add(message);
                    result.Changes.Add(new SyncChangeRecord
                    {
                        Email = desired.Email,
                        DisplayName = desired.DisplayName,
                        Action = item.Operation == SharedContactOperation.Create
                            ? "Create"
                            : "Update",
                        ChangedFields = item.ExistingContact is null
                            ? "New contact"
                            : string.Join(
                                ", ",
                                item.ExpectedMismatches.Select(GetMismatchField)),
                        PreviousValues = item.ExistingContact is null
                            ? string.Empty
                            : FormatContactValues(item.ExistingContact),
                        NewValues = FormatContactValues(desired),
                        Verified = false,
                        Error = message
                    });

                    completed++;
                    progress?.Report(new SharedContactSyncProgress(
                        desired.Email,
                        completed,
                        changes.Count));

                    continue;
                }

                // Runs the same comparison against the fresh read; any remaining difference means
                // the stored contact does not hold the requested values. In that case
                // ChangedFields lists the fields that still differ, not those that were expected
                // to change.
                var verificationError = GetContactMismatches(verifiedContact, desired);

                if (verificationError.Count > 0)
                {
                    var message = $"{desired.Email}: Verification failed. " +
                                  string.Join("; ", verificationError);
                    result.Errors.Add(message);
                    result.Changes.Add(new SyncChangeRecord
                    {
                        Email = desired.Email,
                        DisplayName = desired.DisplayName,
                        Action = item.Operation == SharedContactOperation.Create
                            ? "Create"
                            : "Update",
                        ChangedFields = string.Join(
                            ", ",
                            verificationError.Select(GetMismatchField)),
                        PreviousValues = item.ExistingContact is null
                            ? string.Empty
                            : FormatContactValues(item.ExistingContact),
                        NewValues = FormatContactValues(desired),
                        Verified = false,
                        Error = message
                    });
                    completed++;
                    progress?.Report(new SharedContactSyncProgress(
                        desired.Email,
                        completed,
                        changes.Count));

                    continue;
                }

                // Verified counts both skips and verified writes, so Verified minus Skipped equals
                // Created plus Updated.
                result.Verified++;
                if (item.Operation == SharedContactOperation.Create)
                {
                    result.Created++;
                }
                else
                {
                    result.Updated++;
                }
                result.Changes.Add(new SyncChangeRecord
                {
                    Email = desired.Email,
                    DisplayName = desired.DisplayName,
                    Action = item.Operation == SharedContactOperation.Create ? "Created" : "Updated",
                    ChangedFields = item.ExistingContact is null
                        ? "New contact"
                        : string.Join(", ", item.ExpectedMismatches.Select(GetMismatchField)),
                    PreviousValues = item.ExistingContact is null
                        ? string.Empty
                        : FormatContactValues(item.ExistingContact),
                    NewValues = FormatContactValues(desired),
                    Verified = true,
                    Error = string.Empty
                });

                // Replaces the baseline entry with the verified contact, so a later batch with the
                // same email compares against what is now stored and can be skipped.
                contactsByEmail[item.NormalizedEmail] = verifiedContact;
                completed++;

                progress?.Report(new SharedContactSyncProgress(
                    desired.Email,
                    completed,
                    changes.Count));
            }

            verifiedByEmail = null;
            refreshError = null;
        }

        return result;
    }

    /// <summary>
    /// Reports failure by throwing: on a blank email before any transport call, on a transport
    /// failure, or when a contact with the same normalized email is still present after the delete.
    /// </summary>
    public async Task DeleteContactAsync(
        ISharedContactTransport transport,
        SharedContact contact)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(contact);

        if (string.IsNullOrWhiteSpace(contact.Email))
        {
            throw new InvalidOperationException("The contact does not have an email address.");
        }

        await transport.DeleteContactAsync(contact);

        // Confirms the delete with a full re-read. If several contacts share the email, any one
        // still present makes this throw, even if the passed contact was removed.
        var remainingContact = await FindContactAsync(transport, contact.Email);
        if (remainingContact is not null)
        {
            throw new InvalidOperationException(
                $"{contact.Email} still exists after the delete operation completed.");
        }
    }

    /// <summary>
    /// Linear search over a fresh read of all contacts. A contact with a null or blank email
    /// normalizes to the empty string, so it never matches the non-blank email passed here.
    /// </summary>
    private static async Task<SharedContact?> FindContactAsync(
        ISharedContactTransport transport,
        string email)
    {
        var contacts = await transport.GetContactsAsync();
        return contacts.FirstOrDefault(contact =>
            string.Equals(
                NormalizeEmail(contact.Email),
                NormalizeEmail(email),
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns one message per differing field, in the fixed order Email, Display name, Department,
    /// Title. Email is normalized first, and all four go through SameValue, so case and outer
    /// spaces are ignored.
    /// </summary>
    private static List<string> GetContactMismatches(
        SharedContact actual,
        SharedContact expected)
    {
        var mismatches = new List<string>();
        AddMismatch(mismatches, "Email", NormalizeEmail(actual.Email), NormalizeEmail(expected.Email));
        AddMismatch(mismatches, "Display name", actual.DisplayName, expected.DisplayName);
        AddMismatch(mismatches, "Department", actual.Department, expected.Department);
        AddMismatch(mismatches, "Title", actual.Title, expected.Title);
        return mismatches;
    }

    private static void AddMismatch(
        List<string> mismatches,
        string field,
        string actual,
        string expected)
    {
        // Example: "Sales " and "sales" count as the same, as do null, empty and whitespace.
        // Actual "Sales" against expected "Marketing" adds "Department expected 'Marketing' but
        // found 'Sales'".
        if (SameValue(actual, expected))
        {
            return;
        }

        // GetMismatchField splits on this exact " expected " wording, so changing it changes the
        // ChangedFields text in the history records.
        mismatches.Add($"{field} expected " +
                       $"'{DisplayValue(expected)}' " +
                       $"but found '{DisplayValue(actual)}'");
    }

    /// <summary>
    /// Four lines in a fixed order for the history record, with blank values shown as (blank).
    /// Phone, Company and the name parts are left out.
    /// </summary>
    private static string FormatContactValues(SharedContact contact) =>
        string.Join(
            Environment.NewLine,
            $"Display name: {DisplayValue(contact.DisplayName)}",
            $"Email: {DisplayValue(contact.Email)}",
            $"Department: {DisplayValue(contact.Department)}",
            $"Title: {DisplayValue(contact.Title)}");

    /// <summary>
    /// Takes the text before " expected ": "Title expected 'Lead' but found '(blank)'" gives
    /// "Title". A message without the separator, or with it at the very start, is returned whole.
    /// </summary>
    private static string GetMismatchField(string mismatch)
    {
        var separator = mismatch.IndexOf(" expected ", StringComparison.OrdinalIgnoreCase);
        return separator > 0 ? mismatch[..separator] : mismatch;
    }

    /// <summary>
    /// Trims and lower-cases with the invariant culture; null becomes empty, so every blank email
    /// maps to the same empty key.
    /// </summary>
    private static string NormalizeEmail(string? value) =>
        value?.Trim().ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// Display only: null and whitespace-only values both show as (blank), and other values are
    /// trimmed.
    /// </summary>
    private static string DisplayValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "(blank)" : value.Trim();

    /// <summary>
    /// null, empty and whitespace-only values all compare equal, and case is ignored, so a change
    /// that only alters letter case is not seen as a mismatch.
    /// </summary>
    private static bool SameValue(string? left, string? right) =>
        string.Equals(
            left?.Trim() ?? string.Empty,
            right?.Trim() ?? string.Empty,
            StringComparison.OrdinalIgnoreCase);
}
