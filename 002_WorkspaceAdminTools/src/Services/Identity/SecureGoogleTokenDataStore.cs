using System.Text.Json;
using Google.Apis.Util.Store;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Identity;

/// <summary>
/// Google.Apis token store kept in the OS-protected secret store instead of plain files. An index
/// of the stored keys lets ClearAsync remove them all.
/// </summary>
public sealed class SecureGoogleTokenDataStore : IDataStore
{
    internal const string KeyPrefix = "google-oauth-token:";
    private const string IndexKey = KeyPrefix + "index";
    private readonly ILocalSecretStore _secrets;

    public SecureGoogleTokenDataStore(ILocalSecretStore? secrets = null) =>
        _secrets = secrets ?? OsProtectedSecretStore.Current;

    public static string SecretKey<T>(string key) => KeyPrefix + typeof(T).FullName + ":" + key;

    public async Task StoreAsync<T>(string key, T value)
    {
        await _secrets.SetAsync(SecretKey<T>(key), JsonSerializer.SerializeToUtf8Bytes(value));
        var index = await ReadIndexAsync();
        if (index.Add(SecretKey<T>(key))) await WriteIndexAsync(index);
    }

    public async Task DeleteAsync<T>(string key)
    {
        await _secrets.DeleteAsync(SecretKey<T>(key));
        var index = await ReadIndexAsync();
        if (index.Remove(SecretKey<T>(key))) await WriteIndexAsync(index);
    }

    public async Task<T> GetAsync<T>(string key)
    {
        var value = await _secrets.GetAsync(SecretKey<T>(key));
        return value is null || value.Length == 0 ? default! : JsonSerializer.Deserialize<T>(value)!;
    }

    public async Task ClearAsync()
    {
        foreach (var key in await ReadIndexAsync()) await _secrets.DeleteAsync(key);
        await _secrets.DeleteAsync(IndexKey);
    }

    private async Task<HashSet<string>> ReadIndexAsync()
    {
        var value = await _secrets.GetAsync(IndexKey);
        return value is null || value.Length == 0
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(JsonSerializer.Deserialize<string[]>(value) ?? [], StringComparer.Ordinal);
    }

    private Task WriteIndexAsync(HashSet<string> index) =>
        _secrets.SetAsync(IndexKey, JsonSerializer.SerializeToUtf8Bytes(index.Order(StringComparer.Ordinal).ToArray()));
}
