// Stand-in for the Google.Apis.Calendar.v3 package, which no registry serves.
// Written from its callers: the acl resources GoogleApiConnector reads and writes, with the JSON
// names of the API.
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data;

/// <summary>One page of acl.list.</summary>
public class Acl : IDirectResponseSchema
{
    [JsonProperty("items")]
    public virtual IList<AclRule>? Items { get; set; }

    [JsonProperty("nextPageToken")]
    public virtual string? NextPageToken { get; set; }

    [JsonProperty("etag")]
    public virtual string? ETag { get; set; }
}

/// <summary>One access rule: a role granted to a scope (user, group, domain or default).</summary>
public class AclRule : IDirectResponseSchema
{
    [JsonProperty("id")]
    public virtual string? Id { get; set; }

    [JsonProperty("role")]
    public virtual string? Role { get; set; }

    [JsonProperty("scope")]
    public virtual ScopeData? Scope { get; set; }

    [JsonProperty("etag")]
    public virtual string? ETag { get; set; }

    public class ScopeData
    {
        [JsonProperty("type")]
        public virtual string? Type { get; set; }

        [JsonProperty("value")]
        public virtual string? Value { get; set; }
    }
}
