/*
 * Declares async list, create, update and delete calls for SharedContact records. The update call
 * receives both the existing and the requested contact.
 */
using WorkspaceAdminTools.Core.Models;

namespace WorkspaceAdminTools.Core.Sync;

public interface ISharedContactTransport
{
    Task<IReadOnlyList<SharedContact>> GetContactsAsync();

    Task CreateContactAsync(SharedContact contact);

    Task UpdateContactAsync(
        SharedContact existingContact,
        SharedContact requestedContact);

    Task DeleteContactAsync(SharedContact contact);
}
