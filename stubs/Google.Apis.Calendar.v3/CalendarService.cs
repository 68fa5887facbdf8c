// Stand-in for the Google.Apis.Calendar.v3 package, which no registry serves.
// Written from its callers (Core/Connectors/GoogleApiConnector.cs and the using lines of both parts):
// only the Calendar API acl calls they make (list, insert, update, delete), built on the served
// Google.Apis core, which sends the HTTP requests and parses the replies.
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3;

/// <summary>The Google Calendar API (v3) client.</summary>
public class CalendarService : BaseClientService
{
    public CalendarService(Initializer initializer) : base(initializer)
    {
        Acl = new AclResource(this);
    }

    /// <summary>OAuth scopes the callers request.</summary>
    public static class Scope
    {
        /// <summary>
        /// Only this scope is defined, while the public Scope class also lists others, such as the
        /// full and read-only calendar scopes.
        /// </summary>
        public const string CalendarAcls = "https://www.googleapis.com/auth/calendar.acls";
    }

    /// <summary>
    /// Only the acl collection is created. The public CalendarService also exposes Events,
    /// Calendars, CalendarList and other collections, which this stub lacks.
    /// </summary>
    public virtual AclResource Acl { get; }

    public override string Name => "calendar";
    public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://www.googleapis.com/calendar/v3/");
    public override string BasePath => "calendar/v3/";
    public override IList<string> Features => Array.Empty<string>();
}

/// <summary>The access-control rules of a calendar: calendars/{calendarId}/acl.</summary>
public class AclResource
{
    private readonly IClientService _service;

    public AclResource(IClientService service) => _service = service;

    public virtual ListRequest List(string calendarId) => new(_service, calendarId);

    public virtual InsertRequest Insert(AclRule body, string calendarId) => new(_service, body, calendarId);

    public virtual UpdateRequest Update(AclRule body, string calendarId, string ruleId) => new(_service, body, calendarId, ruleId);

    public virtual DeleteRequest Delete(string calendarId, string ruleId) => new(_service, calendarId, ruleId);

    /// <summary>Shared parts of the acl requests: the calendar id in the path.</summary>
    public abstract class AclRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected AclRequest(IClientService service, string calendarId) : base(service)
        {
            CalendarId = calendarId;
        }

        [RequestParameter("calendarId", RequestParameterType.Path)]
        public virtual string CalendarId { get; private set; }

        protected void AddParameter(string name, string type, bool required) =>
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = required, ParameterType = type });

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("calendarId", "path", true);
        }
    }

    /// <summary>GET calendars/{calendarId}/acl: one page of rules.</summary>
    public class ListRequest : AclRequest<Data.Acl>
    {
        public ListRequest(IClientService service, string calendarId) : base(service, calendarId) => InitParameters();

        /// <summary>
        /// The public acl list request also takes maxResults, showDeleted and syncToken, but this
        /// stub can send only pageToken.
        /// </summary>
        [RequestParameter("pageToken", RequestParameterType.Query)]
        public virtual string? PageToken { get; set; }

        public override string MethodName => "list";
        public override string HttpMethod => "GET";
        public override string RestPath => "calendars/{calendarId}/acl";

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("pageToken", "query", false);
        }
    }

    /// <summary>POST calendars/{calendarId}/acl: creates a rule.</summary>
    public class InsertRequest : AclRequest<AclRule>
    {
        private readonly AclRule _body;

        public InsertRequest(IClientService service, AclRule body, string calendarId) : base(service, calendarId)
        {
            _body = body;
            InitParameters();
        }

        [RequestParameter("sendNotifications", RequestParameterType.Query)]
        public virtual bool? SendNotifications { get; set; }

        public override string MethodName => "insert";
        public override string HttpMethod => "POST";
        public override string RestPath => "calendars/{calendarId}/acl";

        protected override object GetBody() => _body;

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("sendNotifications", "query", false);
        }
    }

    /// <summary>PUT calendars/{calendarId}/acl/{ruleId}: replaces a rule.</summary>
    public class UpdateRequest : AclRequest<AclRule>
    {
        private readonly AclRule _body;

        public UpdateRequest(IClientService service, AclRule body, string calendarId, string ruleId) : base(service, calendarId)
        {
            _body = body;
            RuleId = ruleId;
            InitParameters();
        }

        [RequestParameter("ruleId", RequestParameterType.Path)]
        public virtual string RuleId { get; private set; }

        [RequestParameter("sendNotifications", RequestParameterType.Query)]
        public virtual bool? SendNotifications { get; set; }

        public override string MethodName => "update";
        public override string HttpMethod => "PUT";
        public override string RestPath => "calendars/{calendarId}/acl/{ruleId}";

        protected override object GetBody() => _body;

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("ruleId", "path", true);
            AddParameter("sendNotifications", "query", false);
        }
    }

    /// <summary>DELETE calendars/{calendarId}/acl/{ruleId}: the reply has no body.</summary>
    public class DeleteRequest : AclRequest<string>
    {
        public DeleteRequest(IClientService service, string calendarId, string ruleId) : base(service, calendarId)
        {
            RuleId = ruleId;
            InitParameters();
        }

        [RequestParameter("ruleId", RequestParameterType.Path)]
        public virtual string RuleId { get; private set; }

        public override string MethodName => "delete";
        public override string HttpMethod => "DELETE";
        public override string RestPath => "calendars/{calendarId}/acl/{ruleId}";

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("ruleId", "path", true);
        }
    }
}
