/*
 * Checks a lifecycle execution envelope against the expected core and workspace organizations and
 * the current time, then checks its payload hash, then checks the payload JSON against a fixed
 * field set for the operation. The checks run in that order, and any failure throws
 * InvalidOperationException. The static Hash method produces the lowercase hex digest that
 * PayloadHash must match.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WorkspaceAdminTools.Services.CoreIntegration;

public sealed record CoreExecutionEnvelope(
    string ContractVersion,
    Guid OrganizationId,
    Guid WatOrganizationId,
    Guid RequestId,
    Guid WorkflowId,
    Guid EmployeeId,
    CoreLifecycleOperation Operation,
    string PayloadJson,
    string PayloadHash,
    Guid RequestedByUserId,
    Guid AuthorizationDecisionId,
    Guid TraceId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt)
{
    public const string Protocol = "core-wat-lifecycle-v1";

    public void Validate(Guid coreOrg, Guid watOrg, DateTimeOffset now)
    {
        // ExpiresAt must be later than both IssuedAt and now, and IssuedAt may be at most five
        // minutes ahead of now. For example, with now at 12:00, an IssuedAt of 12:04 passes and
        // 12:06 fails. PayloadHash must be exactly 64 hex characters, which is the length of a
        // SHA-256 hex digest, so FromHexString below cannot throw.
        if (ContractVersion != "v1" || OrganizationId == Guid.Empty ||
            OrganizationId != coreOrg || WatOrganizationId == Guid.Empty || WatOrganizationId != watOrg ||
            new[] { RequestId, WorkflowId, EmployeeId, RequestedByUserId, AuthorizationDecisionId, TraceId }
                .Any(v => v == Guid.Empty) || !Enum.IsDefined(Operation) || ExpiresAt <= IssuedAt ||
            ExpiresAt <= now || IssuedAt > now.AddMinutes(5) ||
            string.IsNullOrWhiteSpace(PayloadJson) || PayloadJson.Length > 16_384 ||
            string.IsNullOrWhiteSpace(PayloadHash) || PayloadHash.Length != 64 ||
            PayloadHash.Any(c => !Uri.IsHexDigit(c)))
            throw new InvalidOperationException("Invalid lifecycle execution envelope.");
        // The decoded bytes are compared instead of the strings, so hex letter case does not
        // matter. FixedTimeEquals takes the same time however many bytes match.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(Hash(Operation, PayloadJson)),
                Convert.FromHexString(PayloadHash)))
            throw new InvalidOperationException("Lifecycle payload hash mismatch.");
        using var doc = JsonDocument.Parse(PayloadJson);
        var root = doc.RootElement;
        // Each defined operation that is not listed here expects only PrimaryEmail.
        var fields = Operation switch
        {
            CoreLifecycleOperation.CreateWorkspaceUserV1 =>
                new[] { "PrimaryEmail", "DisplayName" },
            CoreLifecycleOperation.SuspendWorkspaceUserV1 =>
                new[] { "PrimaryEmail", "EffectiveAt" },
            CoreLifecycleOperation.AddWorkspaceGroupMembershipV1 or
            CoreLifecycleOperation.RemoveWorkspaceGroupMembershipV1 =>
                new[] { "PrimaryEmail", "GroupEmail" },
            CoreLifecycleOperation.TransferWorkspaceDataV1 =>
                new[] { "SourceEmail", "DestinationEmail", "Products" },
            _ => new[] { "PrimaryEmail" }
        };
        // The count check and the name check alone would still pass a payload that repeats
        // PrimaryEmail twice instead of giving DisplayName. The TryGetProperty check rejects that
        // case.
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != fields.Length ||
            root.EnumerateObject().Any(p => !fields.Contains(p.Name)) ||
            fields.Any(f => !root.TryGetProperty(f, out _)))
            throw new InvalidOperationException("Lifecycle payload schema mismatch.");

        foreach (var field in fields.Where(f => f.EndsWith("Email")))
        {
            // GetString throws if the value is a number or an object. A JSON null becomes an empty
            // string and is rejected below.
            var value = root.GetProperty(field).GetString() ?? "";
            // This is a shape check only: exactly one '@', which is neither first nor last, no
            // whitespace or control characters, and at most 320 characters.
            if (value.Length == 0 || value.Length > 320 || value.Count(c => c == '@') != 1 ||
                value.Any(char.IsWhiteSpace) || value.Any(char.IsControl) || value.StartsWith('@') ||
                value.EndsWith('@'))
                throw new InvalidOperationException("Invalid lifecycle email.");
        }
        if (Operation == CoreLifecycleOperation.CreateWorkspaceUserV1)
        {
            // The name is trimmed before the length check, so a name made only of spaces is
            // rejected.
            var d = (root.GetProperty("DisplayName").GetString() ?? "").Trim();
            if (d.Length is 0 or > 200) throw new InvalidOperationException("Invalid display name.");
        }

        if (Operation == CoreLifecycleOperation.SuspendWorkspaceUserV1 &&
            !root.GetProperty("EffectiveAt").TryGetDateTimeOffset(out _))
            throw new InvalidOperationException("Invalid effective date.");
        if (Operation == CoreLifecycleOperation.TransferWorkspaceDataV1)
        {
            // EnumerateArray throws if Products is not an array.
            var products = root.GetProperty("Products").EnumerateArray().Select(p => p.GetString()).ToArray();
            // Products must hold one or two distinct entries from Drive and Calendar. Source and
            // destination must differ, ignoring case. The non-null assertion holds because both
            // emails already passed the check above.
            if (products.Length is 0 or > 2 || products.Distinct().Count() != products.Length ||
                products.Any(p => p is not ("Drive" or "Calendar")) ||
                root.GetProperty("SourceEmail").GetString()!.Equals(root.GetProperty("DestinationEmail").GetString(),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid transfer payload.");
        }
    }

    /// <summary>
    /// The hash covers the operation and the contract version as well as the JSON. The same payload
    /// sent under a different operation therefore produces a different digest.
    /// </summary>
    public static string Hash(CoreLifecycleOperation operation, string json)
        => Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(new { Operation = operation, ContractVersion = "v1", PayloadJson = json })))
            .ToLowerInvariant();
}
