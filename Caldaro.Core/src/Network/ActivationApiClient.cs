/*
 * Sends one activation call to the server and turns the reply into an ActivationResult. SendAsync
 * either claims an activation by POSTing the installation credential under the activation key, or
 * checks current access with a GET under the stored credential. It reads a size-capped reply, then
 * either validates it against the local ActivationEnvelope or reduces it to an error code. Network
 * failures, timeouts and malformed replies become "activation_pending", so the caller can retry
 * the same attempt.
 */
using System; using System.IO; using System.Net; using System.Net.Http; using System.Net.Http.Headers; using System.Reflection; using System.Runtime.Serialization; using System.Runtime.Serialization.Json; using System.Xml; using System.Threading; using System.Threading.Tasks;
namespace Caldaro.Core.Network {
    /// <summary>
    /// Server's view of this installation's access. Every member is marked IsRequired, so a reply
    /// missing any of them fails to deserialize.
    /// </summary>
    [DataContract] internal sealed class InstallationAccess {
        [DataMember(Name="site_id",IsRequired=true)] public Guid SiteId { get; set; }
        [DataMember(Name="installation_id",IsRequired=true)] public Guid InstallationId { get; set; }
        [DataMember(Name="activation_key_id",IsRequired=true)] public Guid ActivationKeyId { get; set; }
        [DataMember(Name="credential_id",IsRequired=true)] public Guid CredentialId { get; set; }
        [DataMember(Name="activated_at",IsRequired=true)] public string ActivatedAt { get; set; }
        [DataMember(Name="access_enabled",IsRequired=true)] public bool AccessEnabled { get; set; }
        [DataMember(Name="access_revision",IsRequired=true)] public long AccessRevision { get; set; }
        /// <summary>
        /// Identity fields must always match the envelope and AccessRevision must be at least 1.
        /// Once confirmed, the site and activation time must also match and the revision may not go
        /// backwards. For example, with a stored revision of 3, a reply at revision 2 is rejected,
        /// and a reply at revision 3 must carry the same AccessEnabled. ActivatedAt must also parse
        /// as an RFC 3339 UTC timestamp.
        /// </summary>
        internal void Validate(Security.ActivationEnvelope expected){ if(SiteId==Guid.Empty||InstallationId!=expected.InstallationId||ActivationKeyId!=expected.ActivationKeyId||CredentialId!=expected.CredentialId||AccessRevision<1||(expected.Confirmed&&(SiteId!=expected.SiteId||ActivatedAt!=expected.ActivatedAt||AccessRevision<expected.AccessRevision||(AccessRevision==expected.AccessRevision&&AccessEnabled!=expected.AccessEnabled)))) throw new InvalidDataException("The activation response does not match this installation."); Rfc3339Timestamp.ParseUtc(ActivatedAt);}
    }
    [DataContract] internal sealed class ActivationRequest { [DataMember(Name="installation_id")] public Guid InstallationId { get; set; } [DataMember(Name="credential")] public string Credential { get; set; } [DataMember(Name="client_version")] public string ClientVersion { get; set; } }
    /// <summary>
    /// Access is set only on success; otherwise ErrorCode is set and Definitive may mark the
    /// refusal as final.
    /// </summary>
    internal sealed class ActivationResult { internal InstallationAccess Access; internal string ErrorCode; internal bool Definitive; }
    /// <summary>
    /// Any code not listed, including "activation_pending", falls to the pending message.
    /// </summary>
    public sealed class ActivationException : Exception { internal ActivationException(string code):base(MessageFor(code)){ Code=code; } public string Code { get; private set; } internal static string MessageFor(string code){ switch(code){ case "site_key_already_activated": return "This key has already activated an installation. Ask the owner for a fresh key."; case "installation_site_conflict": return "This installation belongs to another site. Preserve local jobs and contact the owner."; case "installation_already_activated": return "This installation is already activated. Contact the owner; another key cannot replace its credential."; case "installation_access_disabled": return "Installation access is disabled. Ask the owner to enable access; queued jobs are retained."; case "installation_credential_revoked": return "The installation credential was revoked. Preserve local jobs and contact the owner."; case "authentication_failed": return "Activation was rejected. Check the key with the owner."; default: return "Activation is pending. The service will retry the retained attempt when the server is available.";}}}
    /// <summary>
    /// claim chooses the operation: POST to api/v1/activations with the key, or GET
    /// api/v1/installation with the credential. The JSON body holds the credential and is zeroed in
    /// the finally block.
    /// </summary>
    internal sealed class ActivationApiClient { private readonly HttpClient http; internal ActivationApiClient(HttpClient http){this.http=http;} internal async Task<ActivationResult> SendAsync(Uri endpoint,Security.ActivationEnvelope state,bool claim,CancellationToken token){byte[] body=claim?Serialization.ToJsonBytes(new ActivationRequest{InstallationId=state.InstallationId,Credential=state.Credential,ClientVersion="Caldaro-Service/"+typeof(ActivationApiClient).Assembly.GetName().Version.ToString(3)}):null;
// The linked source adds a 4-second limit on top of the caller's token. Both the header wait and
// the body read are bounded by it.
try{ using(var budget=CancellationTokenSource.CreateLinkedTokenSource(token)){using(var request=new HttpRequestMessage(claim?HttpMethod.Post:HttpMethod.Get,new Uri(endpoint,claim?"api/v1/activations":"api/v1/installation"))){budget.CancelAfter(TimeSpan.FromSeconds(4));request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",claim?state.ActivationKey:state.Credential);request.Headers.UserAgent.ParseAdd("Caldaro-Service/"+typeof(ActivationApiClient).Assembly.GetName().Version.ToString(3));request.Headers.Add("x-correlation-id",Guid.NewGuid().ToString("D"));if(body!=null){request.Content=new ByteArrayContent(body);request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");}
// Only headers are awaited here, so ReadBoundedAsync alone controls how much body is buffered.
using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,budget.Token).ConfigureAwait(false)){byte[] payload=await ReadBoundedAsync(response.Content,budget.Token).ConfigureAwait(false);
// A success reply is accepted only if it has exactly the InstallationAccess keys and passes
// Validate.
if(response.StatusCode==HttpStatusCode.OK||(claim&&response.StatusCode==HttpStatusCode.Created)){Serialization.ValidateExactTopLevelObjectKeys<InstallationAccess>(payload);var access=Serialization.FromJsonBytes<InstallationAccess>(payload);access.Validate(state);return new ActivationResult{Access=access};}
// A known code is final only on 401, 403 or 409. For example, "installation_site_conflict" with
// 409 gives Definitive true, but the same code with 500 gives false. Unknown codes become pending.
string code=OptionalDisplayJson.ReadError(payload).Error.Code;bool definitive=response.StatusCode==HttpStatusCode.Unauthorized||response.StatusCode==HttpStatusCode.Forbidden||response.StatusCode==HttpStatusCode.Conflict;if(code=="site_key_already_activated"||code=="installation_site_conflict"||code=="installation_already_activated"||code=="installation_access_disabled"||code=="installation_credential_revoked"||code=="authentication_failed")return new ActivationResult{ErrorCode=code,Definitive=definitive};return new ActivationResult{ErrorCode="activation_pending"};}}}}
catch(OperationCanceledException) when(!token.IsCancellationRequested){return new ActivationResult{ErrorCode="activation_pending"};}catch(Exception ex) when(ex is HttpRequestException||ex is IOException||ex is SerializationException||ex is XmlException){return new ActivationResult{ErrorCode="activation_pending"};}finally{if(body!=null)Array.Clear(body,0,body.Length);}}
        /// <summary>
        /// Caps the body at 16384 bytes, checking both the declared length and the running count.
        /// Four full 4096-byte reads fit; one more byte throws. Disposing the stream on
        /// cancellation unblocks a stalled read, and the resulting errors are rethrown as
        /// OperationCanceledException.
        /// </summary>
        private static async Task<byte[]> ReadBoundedAsync(HttpContent content,CancellationToken token){ if(content==null||content.Headers.ContentLength>16384)throw new InvalidDataException(); using(var stream=await content.ReadAsStreamAsync().ConfigureAwait(false)) using(var registration=token.Register(stream.Dispose)) using(var output=new MemoryStream()){try{var buffer=new byte[4096];while(true){int read=await stream.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false);if(read==0)return output.ToArray();if(output.Length+read>16384)throw new InvalidDataException();output.Write(buffer,0,read);}}catch(Exception ex)when(token.IsCancellationRequested&&(ex is IOException||ex is ObjectDisposedException||ex is OperationCanceledException)){throw new OperationCanceledException(token);}}}
    }
}
