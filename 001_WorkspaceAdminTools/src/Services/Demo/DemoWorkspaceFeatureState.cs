/*
 * Keeps per-organization Demo Gmail and group settings in a static map keyed by
 * DemoModeRuntime.OrganizationKey, ignoring case. Reading Current starts the Demo runtime if
 * needed. It creates and seeds a bucket the first time an organization key is seen. The lookup
 * helpers add a default entry the first time a user or group is asked for. Except for
 * SignatureFor, they hand back the stored list or object itself, so callers' edits persist until
 * ResetOrganization or ResetAll drops the bucket.
 */
using WorkspaceAdminTools.Models.Admin;

namespace WorkspaceAdminTools.Services.Demo;

/// <summary>
/// These are the defaults a group gets the first time SettingsFor is called for it.
/// </summary>
public sealed class DemoGroupSettingsState
{
    public bool AllowExternalMembers { get; set; }
    public string WhoCanJoin { get; set; } = "INVITED_CAN_JOIN";
    public string WhoCanViewGroup { get; set; } = "ALL_MEMBERS_CAN_VIEW";
    public string WhoCanViewMembership { get; set; } = "ALL_MEMBERS_CAN_VIEW";
    public string WhoCanPostMessage { get; set; } = "ALL_MEMBERS_CAN_POST";
}

/// <summary>
/// Per-user dictionaries are keyed by email, ignoring case. Signatures are keyed by user and
/// send-as address joined with '|'.
/// </summary>
public sealed class DemoWorkspaceFeatureBucket
{
    public Dictionary<string, List<GmailForwardingAddress>> Forwarding { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<GmailSendAsAlias>> SendAs { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Signatures { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<GmailFilter>> Filters { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DemoGroupSettingsState> GroupSettings { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public static class DemoWorkspaceFeatureState
{
    /// <summary>
    /// This map is static, so buckets outlive any single caller and are shared by every reader in
    /// the process.
    /// </summary>
    private static readonly Dictionary<string, DemoWorkspaceFeatureBucket> States = new(StringComparer.OrdinalIgnoreCase);

    public static void EnsureRuntime()
    {
        // If Demo Mode is not running, it is started with the requested role on the demo.example
        // domain.
        if (!DemoModeRuntime.IsActive)
            DemoModeRuntime.Start(DemoIsolationGate.RequestedRole, "demo.example");
    }

    public static DemoWorkspaceFeatureBucket Current
    {
        get
        {
            EnsureRuntime();
            var key = DemoModeRuntime.OrganizationKey;
            // A bucket is created and seeded once per key. Later reads return the same object.
            if (!States.TryGetValue(key, out var bucket))
            {
                bucket = new DemoWorkspaceFeatureBucket();
                Seed(bucket);
                States[key] = bucket;
            }
            return bucket;
        }
    }

    public static List<GmailForwardingAddress> ForwardingFor(string user)
    {
        if (!Current.Forwarding.TryGetValue(user, out var items))
        {
            items = new();
            Current.Forwarding[user] = items;
        }
        return items;
    }

    public static List<GmailSendAsAlias> SendAsFor(string user)
    {
        if (!Current.SendAs.TryGetValue(user, out var items))
        {
            var display = DemoModeRuntime.Current.Users.FirstOrDefault(x => x.Email.Equals(user, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? user.Split('@')[0];
            items = new() { new GmailSendAsAlias(user, display, "accepted", IsPrimary: true, IsDefault: true) };
            Current.SendAs[user] = items;
        }
        return items;
    }

    public static string SignatureFor(string user, string email)
    {
        // Joining both addresses gives each send-as address of a user its own signature entry.
        var key = user + "|" + email;
        if (!Current.Signatures.TryGetValue(key, out var value))
        {
            var display = DemoModeRuntime.Current.Users.FirstOrDefault(x => x.Email.Equals(user, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? user.Split('@')[0];
            value = $"<div><strong>{display}</strong><br/>Workspace Admin Tools Demo<br/>{email}</div>";
            Current.Signatures[key] = value;
        }
        return value;
    }

    public static void SetSignature(string user, string email, string value)
        => Current.Signatures[user + "|" + email] = value;

    public static List<GmailFilter> FiltersFor(string user)
    {
        if (!Current.Filters.TryGetValue(user, out var items))
        {
            // A user seen for the first time gets two sample filters.
            items = new()
            {
                new GmailFilter("DEMO-FILTER-001", "from:(notifications@example.com)", "Archive, Mark read"),
                new GmailFilter("DEMO-FILTER-002", "subject:(Project Update)", "Star")
            };
            Current.Filters[user] = items;
        }
        return items;
    }

    public static DemoGroupSettingsState SettingsFor(string group)
    {
        if (!Current.GroupSettings.TryGetValue(group, out var settings))
        {
            settings = new DemoGroupSettingsState();
            Current.GroupSettings[group] = settings;
        }
        return settings;
    }

    public static void ResetOrganization(string organizationKey)
        => States.Remove(organizationKey.Trim().ToLowerInvariant());

    public static void ResetAll() => States.Clear();

    private static void Seed(DemoWorkspaceFeatureBucket bucket)
    {
        var state = DemoModeRuntime.Current;
        // Seeding indexes Users[0] and Users[5] and calls First on Groups. It needs at least six
        // Demo users and one group, or it throws.
        var owner = state.Users[0].Email;
        var user = state.Users[5].Email;
        var group = state.Groups.First();
        // The first user's mail is forwarded to the sixth user, and the first user may send as the
        // first group.
        bucket.Forwarding[owner] = new() { new GmailForwardingAddress(user, "accepted", "Automatic") };
        bucket.SendAs[owner] = new()
        {
            new GmailSendAsAlias(owner, state.Users[0].DisplayName, "accepted", IsPrimary: true, IsDefault: true),
            new GmailSendAsAlias(group.Email, group.Name, "accepted", IsPrimary: false, IsDefault: false)
        };
    }
}
