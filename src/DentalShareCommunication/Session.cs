using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using log4net;

using DentalShareService.Properties;
using DentalShareUtils;
using DentalShareCommunication.DentalShareWSv2;

namespace DentalShareCommunication
{
    /// <summary>
    /// One user's session on one file server: the login, the web-service calls (each logs in
    /// first if needed and, when the server no longer knows the session, logs in again and
    /// retries once), the HTTP flags of the chunk upload and the skip level that passes a
    /// failing server over for some scheduler rounds. Get it from <see cref="SessionProvider"/>.
    /// </summary>
    public class Session
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Path of the web service below the server's base URL.</summary>
        private const String WebServicePath = "/backend/ws/v2";

        /// <summary>The skip level stops growing here (passes over at most MinSkipLevel * MaxSkipLevel rounds).</summary>
        private const int MaxSkipLevel = 12;

        private static readonly object httpClientLock = new object();
        private static HttpClient httpClient;

        private readonly object loginLock = new object();
        private readonly object stateLock = new object();
        private readonly ChannelFactory<DentalShareWebServiceChannel> channelFactory;
        private readonly String userLogin;
        private readonly String userDomain;
        private String password;

        private volatile bool isLoggedin;
        private String sessionId;
        private String sessionAes;
        private String uploadUrl;

        private int httpFlagsStep;
        private volatile bool sendSuccessfully;

        private int skipLevel;
        private int skipRounds;
        private bool skipTested;
        private volatile bool forcedRetry;

        #region statics

        /// <summary>The HttpClient shared by all uploads and portal calls (made on first use).</summary>
        public static HttpClient HttpClient
        {
            get
            {
                InitHttpClient();
                return httpClient;
            }
        }

        /// <summary>
        /// Makes the shared <see cref="HttpClient"/> once: no timeout of its own, each request
        /// gets the one of <see cref="HttpRequestMessageExtensions.SetTimeout"/>.
        /// </summary>
        public static void InitHttpClient()
        {
            lock (httpClientLock)
            {
                if (httpClient != null)
                    return;
                SocketsHttpHandler socketsHandler = new SocketsHttpHandler
                {
                    ConnectTimeout = TimeSpan.FromSeconds(60),
                    PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                };
                httpClient = new HttpClient(new TimeoutHandler(socketsHandler))
                {
                    Timeout = Timeout.InfiniteTimeSpan
                };
                log.Debug("Shared HttpClient created");
            }
        }

        /// <summary>Prepares the client side for uploads (the chunk upload uses the shared HttpClient).</summary>
        public static void SetClientMode_Upload()
        {
            InitHttpClient();
        }

        /// <summary>
        /// The base URL of a server: "https://" put before a name without scheme, trailing '/' dropped.
        /// </summary>
        public static String AdjustProtocol(String server)
        {
            if (String.IsNullOrWhiteSpace(server))
                throw new ArgumentNullException("server");
            String url = server.Trim();
            if (url.IndexOf("://", StringComparison.Ordinal) < 0)
                url = "https://" + url;
            return url.TrimEnd('/');
        }

        #endregion

        internal Session(String server, String domain, String login, String passwd)
        {
            if (String.IsNullOrEmpty(login))
                throw new ArgumentNullException("login");
            if (String.IsNullOrEmpty(domain))
                throw new ArgumentNullException("domain");

            ServiceHost = AdjustProtocol(server);
            userLogin = login;
            userDomain = domain;
            password = passwd;

            bool https = ServiceHost.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
            BasicHttpBinding binding = new BasicHttpBinding(https ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None)
            {
                MaxReceivedMessageSize = 16 << 20,
                MaxBufferSize = 16 << 20,
                OpenTimeout = TimeSpan.FromSeconds(60),
                SendTimeout = TimeSpan.FromSeconds(120),
                ReceiveTimeout = TimeSpan.FromSeconds(120),
                CloseTimeout = TimeSpan.FromSeconds(30),
            };
            binding.ReaderQuotas.MaxStringContentLength = 16 << 20;
            binding.ReaderQuotas.MaxArrayLength = 16 << 20;
            channelFactory = new ChannelFactory<DentalShareWebServiceChannel>(binding, new EndpointAddress(ServiceHost + WebServicePath));
        }

        /// <summary>The server's base URL (see <see cref="AdjustProtocol"/>).</summary>
        public String ServiceHost { get; }

        /// <summary>"login@domain"</summary>
        public String User
        {
            get { return userLogin + "@" + userDomain; }
        }

        public bool IsLoggedin
        {
            get { return isLoggedin; }
        }

        public String SessionID
        {
            get { return sessionId; }
        }

        /// <summary>The session's AES-256 key, 64 hex chars.</summary>
        public String SessionAes
        {
            get { return sessionAes; }
        }

        /// <summary>Where the chunks go (given by the server at login).</summary>
        public String UploadUrl
        {
            get { return uploadUrl; }
        }

        /// <summary>
        /// Logs in unless already logged in and not <paramref name="force"/>d.
        /// A wrong password throws FaultException&lt;AuthenticationException&gt;, a server
        /// that cannot be reached EndpointNotFoundException.
        /// </summary>
        /// <returns>Whether the session is logged in.</returns>
        public bool Login(bool force)
        {
            lock (loginLock)
            {
                if (isLoggedin && !force)
                    return true;
                isLoggedin = false;
                String passwd = password;
                log.Debug("Login " + User + " at " + ServiceHost);
                loginResult result = Invoke("login", ws => ws.login(new loginRequest(userLogin, userDomain, passwd))).@return;
                if (result == null || String.IsNullOrEmpty(result.sessionId))
                {
                    log.Warn("Login " + User + " at " + ServiceHost + " returned no session");
                    return false;
                }
                sessionId = result.sessionId;
                sessionAes = result.sessionAes;
                uploadUrl = result.uploadUrl;
                isLoggedin = true;
                ResetSkipLevel();
                log.Info("Logged in " + User + " at " + ServiceHost);
                return true;
            }
        }

        /// <summary>A new password: the next call logs in with it.</summary>
        internal void SetPassword(String passwd)
        {
            lock (loginLock)
            {
                if (String.Equals(password, passwd, StringComparison.Ordinal))
                    return;
                password = passwd;
                isLoggedin = false;
                log.Debug("New password for " + User + " at " + ServiceHost);
            }
        }

        #region web-service calls

        public uploadGrant initUpload(uploadRequest request)
        {
            return CallInSession("initUpload", (ws, sid) => ws.initUpload(new initUploadRequest(sid, request)).@return);
        }

        public uploadGrant resumeUpload(uploadGrant grant)
        {
            return CallInSession("resumeUpload", (ws, sid) => ws.resumeUpload(new resumeUploadRequest(sid, grant)).@return);
        }

        public void finalizeUpload(finalizeRequest request)
        {
            CallInSession("finalizeUpload", (ws, sid) => ws.finalizeUpload(new finalizeUploadRequest(sid, request)));
        }

        /// <returns>true: the partial upload was dropped; false: the upload had already finished.</returns>
        public bool cancelUpload(uploadGrant grant)
        {
            return CallInSession("cancelUpload", (ws, sid) => ws.cancelUpload(new cancelUploadRequest(sid, grant)).@return);
        }

        public targetUser[] listTargetUsers()
        {
            return CallInSession("listTargetUsers", (ws, sid) => ws.listTargetUsers(new listTargetUsersRequest(sid)).@return)
                ?? new targetUser[0];
        }

        public property getUserProperty(String login, String domain, String propertyName)
        {
            return CallInSession("getUserProperty", (ws, sid) => ws.getUserProperty(new getUserPropertyRequest(sid, login, domain, propertyName)).@return);
        }

        public configOverride[] getConfigOverrides()
        {
            return CallInSession("getConfigOverrides", (ws, sid) => ws.getConfigOverrides(new getConfigOverridesRequest(sid)).@return)
                ?? new configOverride[0];
        }

        /// <summary>
        /// Logs in if needed, calls, and when the server no longer knows the session logs in
        /// again and calls once more.
        /// </summary>
        private TRes CallInSession<TRes>(String operation, Func<DentalShareWebService, String, TRes> call)
        {
            if (!isLoggedin && !Login(false))
                throw new ApplicationException("Session " + User + " at " + ServiceHost + " is not logged in!");
            String sid = sessionId;
            TRes result;
            try
            {
                result = Invoke(operation, ws => call(ws, sid));
            }
            catch (FaultException<InvalidSessionException> e)
            {
                log.Info(operation + " at " + ServiceHost + ": session of " + User + " expired (" + e.Detail?.message + "), login again");
                lock (loginLock)
                {
                    // another thread may have logged in again meanwhile
                    if (sid == sessionId || !isLoggedin)
                        Login(true);
                    sid = sessionId;
                }
                result = Invoke(operation, ws => call(ws, sid));
            }
            ResetSkipLevel();
            return result;
        }

        /// <summary>One call on a channel of its own: closed after the answer, aborted on failure.</summary>
        private TRes Invoke<TRes>(String operation, Func<DentalShareWebService, TRes> call)
        {
            DentalShareWebServiceChannel channel = channelFactory.CreateChannel();
            bool closed = false;
            try
            {
                TRes result = call(channel);
                channel.Close();
                closed = true;
                return result;
            }
            catch (CommunicationException e) when (!(e is FaultException) && !(e is EndpointNotFoundException) && IsServerUnreachable(e))
            {
                throw new EndpointNotFoundException("There was no endpoint listening at " + ServiceHost + WebServicePath + " (" + operation + ").", e);
            }
            finally
            {
                if (!closed)
                    channel.Abort();
            }
        }

        /// <summary>
        /// Whether a communication error is one of a server that is not there (refused,
        /// unknown host, unreachable), which must surface as EndpointNotFoundException.
        /// </summary>
        private static bool IsServerUnreachable(Exception e)
        {
            for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
            {
                HttpRequestException httpError = inner as HttpRequestException;
                if (httpError != null && (httpError.HttpRequestError == HttpRequestError.ConnectionError
                    || httpError.HttpRequestError == HttpRequestError.NameResolutionError))
                    return true;
                SocketException socketError = inner as SocketException;
                if (socketError != null)
                {
                    switch (socketError.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused:
                        case SocketError.HostNotFound:
                        case SocketError.HostUnreachable:
                        case SocketError.NetworkUnreachable:
                        case SocketError.NoData:
                        case SocketError.TryAgain:
                            return true;
                    }
                }
            }
            return false;
        }

        #endregion

        #region HTTP flags of the chunk upload

        public bool HttpKeepAlive
        {
            get { return (Volatile.Read(ref httpFlagsStep) & 1) == 0; }
        }

        public bool HttpExpect100Continue
        {
            get { return (Volatile.Read(ref httpFlagsStep) & 2) != 0; }
        }

        public bool SendDataStreamed
        {
            get { return (Volatile.Read(ref httpFlagsStep) & 4) == 0; }
        }

        /// <summary>Whether a chunk went through with the current HTTP flags.</summary>
        public bool SendSuccessfully
        {
            get { return sendSuccessfully; }
            set { sendSuccessfully = value; }
        }

        /// <summary>
        /// After a failed chunk: the next of the 8 combinations of keep-alive, expect-100 and
        /// streamed (starting at keep-alive, no expect-100, streamed); not yet proven to work.
        /// </summary>
        public void ToggleHttpFlags()
        {
            lock (stateLock)
            {
                httpFlagsStep = (httpFlagsStep + 1) % 8;
                sendSuccessfully = false;
            }
            log.Info("HTTP flags for " + ServiceHost + ": keep-alive " + HttpKeepAlive
                + ", expect-100 " + HttpExpect100Continue + ", streamed " + SendDataStreamed);
        }

        #endregion

        #region skip levels

        /// <summary>Set by <see cref="SessionProvider.SetForcedRetry"/> until the next round: no skipping.</summary>
        public bool ForcedRetry
        {
            get { return forcedRetry; }
            internal set { forcedRetry = value; }
        }

        /// <summary>Whether to pass this session over now; notes that it was tested.</summary>
        public bool TestSkip()
        {
            lock (stateLock)
            {
                if (forcedRetry || skipRounds <= 0)
                    return false;
                skipTested = true;
                log.Debug("Skip " + User + " at " + ServiceHost + ", " + skipRounds + " rounds left");
                return true;
            }
        }

        /// <summary>After a failure: pass the session over for more rounds.</summary>
        public void NextSkipLevel()
        {
            lock (stateLock)
            {
                skipLevel = Math.Min(skipLevel + 1, MaxSkipLevel);
                skipRounds = Settings.Default.MinSkipLevel * skipLevel;
                skipTested = false;
                log.Info("Skip level of " + User + " at " + ServiceHost + " is " + skipLevel + ": passed over for " + skipRounds + " rounds");
            }
        }

        /// <summary>One round has passed: count down if tested since, and end a forced retry.</summary>
        internal void SkipRoundPassed()
        {
            lock (stateLock)
            {
                if (skipTested && skipRounds > 0)
                    skipRounds--;
                skipTested = false;
                forcedRetry = false;
            }
        }

        private void ResetSkipLevel()
        {
            lock (stateLock)
            {
                skipLevel = 0;
                skipRounds = 0;
                skipTested = false;
            }
        }

        #endregion
    }
}
