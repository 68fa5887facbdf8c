// Stand-in for the Google.Apis.Admin.Directory.directory_v1 package, which no registry serves.
// Written from its callers: the fields of the Directory API user resource that GoogleApiConnector
// reads, with the JSON names of the API.
using Google.Apis.Requests;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1.Data;

/// <summary>One page of users.list.</summary>
public class Users : IDirectResponseSchema
{
    [JsonProperty("users")]
    public virtual IList<User>? UsersValue { get; set; }

    [JsonProperty("nextPageToken")]
    public virtual string? NextPageToken { get; set; }

    [JsonProperty("etag")]
    public virtual string? ETag { get; set; }
}

/// <summary>A Workspace user account.</summary>
public class User : IDirectResponseSchema
{
    /// <summary>
    /// Only these user fields are declared. The public User class maps many more of the API's
    /// fields, such as isAdmin and creationTime, which this stub drops when parsing.
    /// </summary>
    [JsonProperty("id")]
    public virtual string? Id { get; set; }

    [JsonProperty("primaryEmail")]
    public virtual string? PrimaryEmail { get; set; }

    [JsonProperty("name")]
    public virtual UserName? Name { get; set; }

    [JsonProperty("organizations")]
    public virtual IList<UserOrganization>? Organizations { get; set; }

    [JsonProperty("phones")]
    public virtual IList<UserPhone>? Phones { get; set; }

    [JsonProperty("orgUnitPath")]
    public virtual string? OrgUnitPath { get; set; }

    [JsonProperty("aliases")]
    public virtual IList<string>? Aliases { get; set; }

    [JsonProperty("nonEditableAliases")]
    public virtual IList<string>? NonEditableAliases { get; set; }

    /// <summary>The API's RFC 3339 text, as sent.</summary>
    [JsonProperty("lastLoginTime")]
    public virtual string? LastLoginTimeRaw { get; set; }

    [JsonIgnore]
    public virtual DateTimeOffset? LastLoginTimeDateTimeOffset
    {
        get => Utilities.GetDateTimeOffsetFromString(LastLoginTimeRaw);
        set => LastLoginTimeRaw = Utilities.GetStringFromDateTimeOffset(value);
    }

    [JsonProperty("isEnrolledIn2Sv")]
    public virtual bool? IsEnrolledIn2Sv { get; set; }

    [JsonProperty("suspended")]
    public virtual bool? Suspended { get; set; }

    [JsonProperty("etag")]
    public virtual string? ETag { get; set; }
}

public class UserName
{
    [JsonProperty("givenName")]
    public virtual string? GivenName { get; set; }

    [JsonProperty("familyName")]
    public virtual string? FamilyName { get; set; }

    [JsonProperty("fullName")]
    public virtual string? FullName { get; set; }
}

public class UserOrganization
{
    [JsonProperty("primary")]
    public virtual bool? Primary { get; set; }

    [JsonProperty("department")]
    public virtual string? Department { get; set; }

    [JsonProperty("title")]
    public virtual string? Title { get; set; }
}

public class UserPhone
{
    [JsonProperty("primary")]
    public virtual bool? Primary { get; set; }

    [JsonProperty("type")]
    public virtual string? Type { get; set; }

    [JsonProperty("value")]
    public virtual string? Value { get; set; }
}
