/*
 * For each pending source message id, fetches the raw source message and reads its Subject and
 * Message-ID. It then searches the destination for messages under the label named root with that
 * Message-ID, and compares each hit's raw content to the source. One item is produced per pending
 * id, in order, and it is confirmed when at least one hit is an equivalent copy. Only the Google
 * API connector is accepted, and every request is a GET with the read-only scope; any failed
 * request aborts the whole check.
 */
using System.Net.Http;
using System.Text.Json;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
namespace WorkspaceAdminTools.Services.Admin;
/// <summary>
/// ExactCopyFound is true only when at least one destination message was judged equivalent.
/// </summary>
public sealed record GmailArchiveRecoveryItem(string MessageId, string Subject, string Detail, bool ExactCopyFound);
/// <summary>Read-only checks whether uncertain messages already have copies in the destination archive. They only read through the API.</summary>
public sealed class GmailArchiveRecoveryService
{
    private readonly Func<OrganizationProfile, string, HttpMethod, string, string, object?, CancellationToken, Task<(JsonDocument? Data, AdministrativeOperationResult Result)>> _send;
    public GmailArchiveRecoveryService(Func<OrganizationProfile, string, HttpMethod, string, string, object?, CancellationToken, Task<(JsonDocument? Data, AdministrativeOperationResult Result)>> send) => _send = send;
    /// <summary>
    /// Duplicate ids in pending are checked again and give duplicate items.
    /// </summary>
    public async Task<IReadOnlyList<GmailArchiveRecoveryItem>> CheckAsync(OrganizationProfile org, string source, string target, string root, IReadOnlyCollection<string> pending, CancellationToken ct)
    {
        if (org.ConnectorType != WorkspaceAdminTools.Core.Connectors.ConnectorType.GoogleApi)
            throw new InvalidOperationException("Automatic copy checks require the Google API connector. Review the destination manually before choosing a recovery decision.");
        using var labels = await Read(org, target, $"users/{E(target)}/labels", ct);
        // The root label is matched by exact, case-sensitive name, and the first match wins. With
        // no match, rootId is null and every message gets the manual-check item.
        var rootId = labels.RootElement.TryGetProperty("labels", out var list) ? list.EnumerateArray().Where(l => V(l, "name") == root).Select(l => V(l, "id")).FirstOrDefault() : null;
        var result = new List<GmailArchiveRecoveryItem>();
        foreach (var id in pending)
        {
            using var original = await Read(org, source, $"users/{E(source)}/messages/{E(id)}?format=raw", ct);
            var raw = Decode(V(original.RootElement,"raw"));
            var headers = Headers(raw);
            // Falls back to the message id when there is no Subject header.
            var subject = headers.GetValueOrDefault("Subject") ?? id;
            var messageId = headers.GetValueOrDefault("Message-ID") ?? "";
            // A missing root label, an empty Message-ID or one with control characters skips the
            // search altogether.
            if (string.IsNullOrEmpty(rootId) || messageId.Length == 0 || messageId.Any(char.IsControl))
                result.Add(new(id, subject, "Could not search this copy reliably. Check the destination mailbox manually.", false)); else
            {
                string? token = null; int exact=0, candidates=0;
                int pages = 0;
                do
                {
                    // The search is limited to the root label, includes spam and trash, uses an
                    // rfc822msgid query, and returns up to 100 results per page.
                    var address = $"users/{E(target)}/messages?includeSpamTrash=true&maxResults=100&labelIds={E(rootId)}&q={E("rfc822msgid:" + messageId)}" + (token == null ? "" : "&pageToken=" + E(token));
                    using var page = await Read(org,target,address,ct);
                    if (page.RootElement.TryGetProperty("messages", out var hits))
                        foreach (var candidateId in hits.EnumerateArray())
                        {
                            // Every hit counts as a candidate, even if its contents turn out to
                            // differ.
                            candidates++;
                            using var copy = await Read(org,target,$"users/{E(target)}/messages/{E(V(candidateId,"id"))}?format=raw",ct);
                            if (EquivalentCopy(raw, Decode(V(copy.RootElement,"raw")))) exact++;
                        }
                    // A missing nextPageToken becomes an empty string, which ends the loop.
                    token = V(page.RootElement, "nextPageToken"); pages++;
                } while (!string.IsNullOrEmpty(token) && pages < 5);
                var confirmed = exact >= 1;
                var detail = confirmed ? $"{exact} identical copy/copies found in the destination archive. This message is confirmed and will be skipped." :
                    candidates > 0 ? "Messages with the same Message-ID were found, but their contents differ. Review them manually." :
                    "No matching copy found. Search can lag; verify in the destination before choosing Retry missing copy.";
                result.Add(new(id, subject, detail, confirmed));
            }
        }
        return result;
    }
    /// <summary>
    /// Every request is a GET with the read-only scope. On failure it disposes any partial document
    /// and throws with the send result's standard error appended.
    /// </summary>
    private async Task<JsonDocument> Read(OrganizationProfile org,string user,string url,CancellationToken ct){var r=await _send(org,user,HttpMethod.Get,url,"https://www.googleapis.com/auth/gmail.readonly",null,ct);if(!r.Result.Success || r.Data is null){r.Data?.Dispose();throw new InvalidOperationException("Copy check could not finish. Restore connectivity and sign in, then try Recover / Resume again. "+r.Result.StandardError);}return r.Data;}
    // Only the same RFC message headers, bodies, and attachments are identical; Gmail labels/internal dates may differ and do not make an exact copy unreliable.
    internal static bool EquivalentCopy(byte[] source, byte[] destination)
        => source.AsSpan().SequenceEqual(destination) || ((Parsed(source) is var sourceParts && Parsed(destination) is var destinationParts) && sourceParts is not null && destinationParts is not null && sourceParts.Value.Item1 == destinationParts.Value.Item1 && sourceParts.Value.Item2.AsSpan().SequenceEqual(destinationParts.Value.Item2.AsSpan()));
    /// <summary>
    /// Returns an empty string for a missing or null property.
    /// </summary>
    private static string V(JsonElement value,string name)=>value.TryGetProperty(name,out var x)?x.GetString()??"":"";
    /// <summary>
    /// Escapes the whole value, so the colon in the rfc822msgid query stays inside one parameter.
    /// </summary>
    private static string E(string value)=>Uri.EscapeDataString(value);
    /// <summary>
    /// Converts Gmail's base64url text to standard base64 and pads it to a multiple of four
    /// characters. For example, a length of 6 gives (6+3)/4*4 = 8, so two '=' are added.
    /// </summary>
    private static byte[] Decode(string raw){ if(string.IsNullOrEmpty(raw)) throw new InvalidOperationException("Gmail returned an empty message; the uncertain copy was left unchanged."); var s=raw.Replace('-','+').Replace('_','/'); return Convert.FromBase64String(s.PadRight((s.Length+3)/4*4,'='));}
    /// <summary>
    /// Reads headers up to the first empty line. Folded lines are joined with a space, lines
    /// without a colon are skipped, a repeated header keeps its last value, and keys ignore case.
    /// </summary>
    private static Dictionary<string,string> Headers(byte[] raw){var text=System.Text.Encoding.UTF8.GetString(raw).Replace("\r\n","\n");var last="";var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var line in text.Split('\n')){if(line.Length==0)break;if((line[0]==' '||line[0]=='\t') && last.Length>0 )values[last]=values[last]+" "+line.Trim(); else{var i=line.IndexOf(':');if(i<=0){last="";continue;}last=line[..i];values[last]=line[(i+1)..].Trim();}}return values;}
    /// <summary>
    /// Returns the canonical header text and the body that follows the first blank line. It returns
    /// null if there is no blank line, if a header line has no colon, or if Message-ID or Subject
    /// is missing.
    /// </summary>
    internal static (string Name, byte[] Body)? Parsed(byte[] raw)
    {
        // Finds the first CRLF CRLF. For example, the bytes "A:b\r\n\r\nX" give split 3, so the
        // body starts at index 7 and is "X".
        int split=-1;for(int i=0;i+3<raw.Length;i++)if(raw[i]==13&&raw[i+1]==10&&raw[i+2]==13&&raw[i+3]==10){split=i;break;}
        if(split<0)return null;
        // Latin1 maps each byte to one character, so non-ASCII header bytes still compare exactly.
        var headerLines=System.Text.Encoding.Latin1.GetString(raw,0,split).Split("\r\n");
        // Header names are lowercased and folded lines are joined to the previous entry. A
        // continuation line with no previous entry falls through to the colon check.
        var entries=new List<(string Name,string Value)>();foreach(var line in headerLines){if(line.StartsWith(' ')||line.StartsWith('\t')){if(entries.Count>0){var last=entries[^1];entries[^1]=(last.Name,last.Value+" "+line.Trim());continue;}}int i=line.IndexOf(':');if(i<=0)return null;entries.Add((line[..i].ToLowerInvariant(),line[(i+1)..].Trim()));}
        // Headers may legally appear in different orders; compare the same set instead of the merely equal wire order.
        var text=string.Join("\r\n",entries.Where(h=>!IsTransportHeader(h.Name)).OrderBy(h=>h.Name,StringComparer.Ordinal).Select(h=>h.Name+":"+h.Value.Trim()));
        // Without these headers the parse gives null, and EquivalentCopy then accepts only
        // byte-identical messages.
        if(!entries.Any(h=>h.Name=="message-id") || !entries.Any(h=>h.Name=="subject"))return null;
        // The body is compared as raw bytes, with no normalization.
        return (text,raw[(split+4)..]);
    }
    // Gmail adds these while copying; including them would make a legitimate destination copy appear different.
    internal static bool IsTransportHeader(string name) => name is "received" or "x-received" or "delivered-to" or "return-path";
}
