// Stand-in for the Google.Apis.Admin.Directory.directory_v1 package, which no registry serves.
// Written from its callers (Core/Connectors/GoogleApiConnector.cs and the using lines of both parts):
// only the Directory API users.list call they make, built on the served Google.Apis core, which
// sends the HTTP request and parses the reply.
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1;

/// <summary>The Admin SDK Directory API (v1) client.</summary>
public class DirectoryService : BaseClientService
{
    public DirectoryService(Initializer initializer) : base(initializer)
    {
        Users = new UsersResource(this);
    }

    /// <summary>OAuth scopes the callers request.</summary>
    public static class Scope
    {
        public const string AdminDirectoryUserReadonly = "https://www.googleapis.com/auth/admin.directory.user.readonly";
    }

    public virtual UsersResource Users { get; }

    public override string Name => "admin";
    public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://admin.googleapis.com/admin/directory/v1/");
    public override string BasePath => "admin/directory/v1/";
    public override IList<string> Features => Array.Empty<string>();
}

/// <summary>The "users" collection.</summary>
public class UsersResource
{
    private readonly IClientService _service;

    public UsersResource(IClientService service) => _service = service;

    public virtual ListRequest List() => new(_service);

    /// <summary>GET users: one page of the users of a customer or a domain.</summary>
    public class ListRequest : ClientServiceRequest<Data.Users>
    {
        public ListRequest(IClientService service) : base(service) => InitParameters();

        public enum ProjectionEnum
        {
            [StringValue("basic")] Basic,
            [StringValue("custom")] Custom,
            [StringValue("full")] Full
        }

        public enum OrderByEnum
        {
            [StringValue("email")] Email,
            [StringValue("familyName")] FamilyName,
            [StringValue("givenName")] GivenName
        }

        [RequestParameter("customer", RequestParameterType.Query)]
        public virtual string? Customer { get; set; }

        [RequestParameter("domain", RequestParameterType.Query)]
        public virtual string? Domain { get; set; }

        [RequestParameter("maxResults", RequestParameterType.Query)]
        public virtual int? MaxResults { get; set; }

        [RequestParameter("orderBy", RequestParameterType.Query)]
        public virtual OrderByEnum? OrderBy { get; set; }

        [RequestParameter("pageToken", RequestParameterType.Query)]
        public virtual string? PageToken { get; set; }

        [RequestParameter("projection", RequestParameterType.Query)]
        public virtual ProjectionEnum? Projection { get; set; }

        public override string MethodName => "list";
        public override string HttpMethod => "GET";
        public override string RestPath => "users";

        protected override void InitParameters()
        {
            base.InitParameters();
            foreach (var name in new[] { "customer", "domain", "maxResults", "orderBy", "pageToken", "projection" })
            {
                RequestParameters.Add(name, new Parameter { Name = name, IsRequired = false, ParameterType = "query" });
            }
        }
    }
}
