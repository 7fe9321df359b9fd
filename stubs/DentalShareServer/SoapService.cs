// Stand-in for the remote file server's SOAP web service V2 (/backend/ws/v2): SOAP 1.1,
// document/literal wrapped, unqualified parts, faults as HTTP 500 with the fault detail
// element (named after the fault, holding "message") as the service's WSDL declares them.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DentalShareServer
{
    /// <summary>A checked exception of the service, sent as SOAP fault.</summary>
    public class WsFault : Exception
    {
        public string FaultName { get; }

        public WsFault(string faultName, string message)
            : base(message)
        {
            FaultName = faultName;
        }
    }

    public class SoapService
    {
        public const string Path = "/backend/ws/v2";

        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Ns = "http://v2.ws.backend.dentalshare/";

        private readonly DataStore store;
        private readonly ILogger log;

        public SoapService(DataStore store, ILogger log)
        {
            this.store = store;
            this.log = log;
        }

        public async Task Handle(HttpContext ctx)
        {
            string operation = "?";
            XElement answer;
            int status = 200;
            try
            {
                XDocument request = await XDocument.LoadAsync(ctx.Request.Body, LoadOptions.None, ctx.RequestAborted);
                XElement call = request.Root?.Element(Soap + "Body")?.Elements().FirstOrDefault()
                    ?? throw new WsFault("BackendException", "No SOAP body");
                operation = call.Name.LocalName;
                answer = new XElement(Ns + (operation + "Response"), new XAttribute(XNamespace.Xmlns + "ns2", Ns.NamespaceName),
                    Dispatch(operation, call, ctx));
                log.LogInformation("WS {Operation}: ok", operation);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                WsFault fault = e as WsFault ?? new WsFault("BackendException", "Server error: " + e.Message);
                log.LogInformation("WS {Operation}: {Fault} {Message}", operation, fault.FaultName, fault.Message);
                status = 500;
                answer = new XElement(Soap + "Fault",
                    new XElement("faultcode", "S:Server"),
                    new XElement("faultstring", fault.Message),
                    new XElement("detail",
                        new XElement(Ns + fault.FaultName, new XAttribute(XNamespace.Xmlns + "ns2", Ns.NamespaceName),
                            new XElement("message", fault.Message))));
            }
            XDocument response = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "S", Soap.NamespaceName),
                new XElement(Soap + "Body", answer)));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            await ctx.Response.WriteAsync(response.ToString(SaveOptions.DisableFormatting));
        }

        private object Dispatch(string operation, XElement call, HttpContext ctx)
        {
            if (operation == "login")
                return Login(Arg(call, "login"), Arg(call, "domain"), Arg(call, "password"), ctx);

            SessionInfo session = store.FindSession(Arg(call, "sessionId"))
                ?? throw new WsFault("InvalidSessionException", "Invalid session");
            UserData user = store.FindUser(session.UserKey)
                ?? throw new WsFault("InvalidSessionException", "User of the session is gone");

            switch (operation)
            {
                case "initUpload":
                    return InitUpload(user, call.Elements().FirstOrDefault(e => e.Name.LocalName == "request"), ctx);
                case "resumeUpload":
                    return ResumeUpload(user, Arg(call.Elements().FirstOrDefault(e => e.Name.LocalName == "grant"), "id"), ctx);
                case "finalizeUpload":
                    XElement finalize = call.Elements().FirstOrDefault(e => e.Name.LocalName == "request");
                    FinalizeUpload(user, Arg(finalize, "id"), Arg(finalize, "length"), Arg(finalize, "checksum"));
                    return null;
                case "cancelUpload":
                    return Return(CancelUpload(user, Arg(call.Elements().FirstOrDefault(e => e.Name.LocalName == "grant"), "id")));
                case "listTargetUsers":
                    return user.Targets.Select(store.FindUser).Where(t => t != null).Select(TargetUser).ToArray();
                case "getUserProperty":
                    return GetUserProperty(Arg(call, "login"), Arg(call, "domain"), Arg(call, "propertyName"));
                case "getConfigOverrides":
                    return store.ConfigOverrides().Select(kv => new XElement("return",
                        new XElement("key", kv.Key),
                        (kv.Value ?? new string[0]).Select(v => new XElement("value", v)))).ToArray();
                default:
                    throw new WsFault("BackendException", "Unknown operation " + operation);
            }
        }

        private static string Arg(XElement parent, string name)
        {
            return parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        }

        private static XElement Return(object value)
        {
            return new XElement("return", value is bool b ? XmlConvert.ToString(b) : value);
        }

        private static string BaseUrl(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host + ctx.Request.PathBase;

        private XElement Login(string login, string domain, string password, HttpContext ctx)
        {
            UserData user = store.FindUser(login, domain);
            if (user == null || user.Password != password)
                throw new WsFault("AuthenticationException", "Authentication failed for " + login + "@" + domain);
            SessionInfo session = store.NewSession(user);
            return new XElement("return",
                new XElement("sessionId", session.Id),
                new XElement("sessionAes", Convert.ToHexString(session.Aes).ToLowerInvariant()),
                new XElement("uploadUrl", BaseUrl(ctx) + "/upload"));
        }

        private XElement Grant(UploadMeta meta, HttpContext ctx)
        {
            return new XElement("return",
                new XElement("id", meta.Id),
                new XElement("mirrors", BaseUrl(ctx)),
                new XElement("fileAes", meta.FileAes),
                new XElement("resumePosition", store.HeldBytes(meta.Id)),
                new XElement("isBlocked", "false"),
                new XElement("isFinished", XmlConvert.ToString(meta.Finished)));
        }

        private XElement InitUpload(UserData user, XElement request, HttpContext ctx)
        {
            if (request == null)
                throw new WsFault("BackendException", "No upload request");
            UserData toUser = store.FindUser(Arg(request, "toUser"));
            if (toUser == null)
                throw new WsFault("InsufficientRightsException", "Unknown recipient " + Arg(request, "toUser"));
            UploadMeta meta = new UploadMeta
            {
                Id = DataStore.NewHex(16),
                User = user.Key,
                ToUser = toUser.Key,
                FileName = Arg(request, "fileName"),
                OriginalLength = long.TryParse(Arg(request, "originalLength"), out long length) ? length : -1,
                OriginalHash = Arg(request, "originalHash"),
                FileAes = Arg(request, "fileAes"),
                Created = DateTime.UtcNow,
            };
            store.SaveUpload(meta);
            log.LogInformation("Upload {Id} of {File} from {User} to {ToUser}", meta.Id, meta.FileName, meta.User, meta.ToUser);
            return Grant(meta, ctx);
        }

        /// <summary>The upload of the id, which must belong to the user.</summary>
        private UploadMeta OwnUpload(UserData user, string id)
        {
            UploadMeta meta = store.FindUpload(id) ?? throw new WsFault("InvalidFileIdException", "Unknown file id " + id);
            if (!string.Equals(meta.User, user.Key, StringComparison.OrdinalIgnoreCase))
                throw new WsFault("AuthorizationException", "File " + id + " is not an upload of " + user.Key);
            return meta;
        }

        private XElement ResumeUpload(UserData user, string id, HttpContext ctx)
        {
            return Grant(OwnUpload(user, id), ctx);
        }

        private void FinalizeUpload(UserData user, string id, string length, string checksum)
        {
            SemaphoreSlim uploadLock = store.UploadLock(id ?? "");
            uploadLock.Wait();
            try
            {
                UploadMeta meta = OwnUpload(user, id);
                long held = store.HeldBytes(meta.Id);
                string hash;
                using (FileStream data = File.OpenRead(store.DataPath(meta.Id)))
                    hash = Convert.ToHexString(SHA256.HashData(data));
                if (!long.TryParse(length, out long expected) || expected != held)
                    throw new WsFault("FilesMissmatchException", "Length mismatch: got " + held + " bytes, expected " + length);
                if (!string.Equals(hash, checksum?.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new WsFault("FilesMissmatchException", "Checksum mismatch: got " + hash.ToLowerInvariant() + ", expected " + checksum);
                meta.Finished = true;
                store.SaveUpload(meta);
            }
            finally
            {
                uploadLock.Release();
            }
        }

        private bool CancelUpload(UserData user, string id)
        {
            SemaphoreSlim uploadLock = store.UploadLock(id ?? "");
            uploadLock.Wait();
            try
            {
                UploadMeta meta = OwnUpload(user, id);
                if (meta.Finished)
                    return false;
                store.DeleteUpload(meta.Id);
                return true;
            }
            finally
            {
                uploadLock.Release();
            }
        }

        private static string Time(DateTime time) => XmlConvert.ToString(time, XmlDateTimeSerializationMode.Utc);

        private static XElement TargetUser(UserData user)
        {
            return new XElement("return",
                new XElement("UserId", user.Key),
                new XElement("DisplayName", user.DisplayName),
                new XElement("URL", user.Url),
                new XElement("ImgURL", user.ImageUrl),
                new XElement("Description", user.Description),
                (user.Services ?? new System.Collections.Generic.List<ServiceData>()).Select(s => new XElement("Services",
                    new XElement("TechnicalName", s.TechnicalName),
                    new XElement("Description", s.Description))),
                (user.Properties ?? new System.Collections.Generic.Dictionary<string, PropertyData>()).Select(p => new XElement("PropertyInfo",
                    new XElement("propertyName", p.Key),
                    new XElement("lastChanged", Time(p.Value.LastChanged)),
                    new XElement("hash", DataStore.Sha256Hex(p.Value.Content ?? "")))));
        }

        private XElement GetUserProperty(string login, string domain, string propertyName)
        {
            UserData user = store.FindUser(login, domain);
            PropertyData property = null;
            string name = user?.Properties?.Keys.FirstOrDefault(k => k == propertyName);
            if (name == null || !user.Properties.TryGetValue(name, out property))
                throw new WsFault("UnknownPropertyException", "Unknown property '" + propertyName + "' of " + login + "@" + domain);
            return new XElement("return",
                new XElement("propertyName", name),
                new XElement("lastChanged", Time(property.LastChanged)),
                new XElement("hash", DataStore.Sha256Hex(property.Content ?? "")),
                new XElement("content", property.Content));
        }
    }
}
