// Stand-in for the remote file server's storage: its user database (users, groups, target
// users, properties, config overrides) as one JSON data file, its in-memory login sessions,
// and the uploads as files (<id>.data + <id>.json) in <data>/uploads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace DentalShareServer
{
    public class ServerData
    {
        [JsonPropertyName("_about")]
        public string About { get; set; }
        public List<UserData> Users { get; set; } = new List<UserData>();
        public List<GroupData> Groups { get; set; } = new List<GroupData>();
        public Dictionary<string, string[]> ConfigOverrides { get; set; } = new Dictionary<string, string[]>();
    }

    public class UserData
    {
        public string Login { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public string DisplayName { get; set; }
        public string Url { get; set; }
        public string ImageUrl { get; set; }
        public string Description { get; set; }
        public string Email { get; set; }
        public string Dongle { get; set; }
        public List<ServiceData> Services { get; set; } = new List<ServiceData>();
        public Dictionary<string, PropertyData> Properties { get; set; } = new Dictionary<string, PropertyData>();
        public List<string> Targets { get; set; } = new List<string>();

        [JsonIgnore]
        public string Key => Login + "@" + Domain;
    }

    public class ServiceData
    {
        public string TechnicalName { get; set; }
        public string Description { get; set; }
    }

    public class PropertyData
    {
        public string Content { get; set; }
        public DateTime LastChanged { get; set; }
    }

    public class GroupData
    {
        public string Name { get; set; }
        public bool SignupAllowed { get; set; }
    }

    /// <summary>Metadata of one upload, kept beside its data file.</summary>
    public class UploadMeta
    {
        public string Id { get; set; }
        public string User { get; set; }
        public string ToUser { get; set; }
        public string FileName { get; set; }
        public long OriginalLength { get; set; }
        public string OriginalHash { get; set; }
        public string FileAes { get; set; }
        public bool Finished { get; set; }
        public DateTime Created { get; set; }
    }

    public class SessionInfo
    {
        public string Id { get; set; }
        public string UserKey { get; set; }
        public byte[] Aes { get; set; }
    }

    public class DataStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };

        private readonly object dataLock = new object();
        private readonly string dataFile;
        private readonly ServerData data;
        private readonly ConcurrentDictionary<string, SessionInfo> sessions = new ConcurrentDictionary<string, SessionInfo>();
        private readonly ConcurrentDictionary<string, SemaphoreSlim> uploadLocks = new ConcurrentDictionary<string, SemaphoreSlim>();

        public string UploadDir { get; }

        public DataStore(string dataDir, string seedFile)
        {
            Directory.CreateDirectory(dataDir);
            dataFile = Path.Combine(dataDir, "data.json");
            if (!File.Exists(dataFile))
                File.Copy(seedFile, dataFile);
            data = JsonSerializer.Deserialize<ServerData>(File.ReadAllText(dataFile), JsonOptions);
            UploadDir = Path.Combine(dataDir, "uploads");
            Directory.CreateDirectory(UploadDir);
        }

        public static string NewHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        public static string Sha256Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        #region users

        public UserData FindUser(string login, string domain)
        {
            lock (dataLock)
            {
                return data.Users.FirstOrDefault(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(u.Domain, domain, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>A user by "login@domain".</summary>
        public UserData FindUser(string userKey)
        {
            int at = userKey?.LastIndexOf('@') ?? -1;
            return at < 1 ? null : FindUser(userKey.Substring(0, at), userKey.Substring(at + 1));
        }

        public Dictionary<string, string[]> ConfigOverrides()
        {
            lock (dataLock)
            {
                return new Dictionary<string, string[]>(data.ConfigOverrides ?? new Dictionary<string, string[]>());
            }
        }

        /// <summary>Adds a user as the portal's signup does; returns the portal's answer code.</summary>
        public string Signup(UserData user)
        {
            lock (dataLock)
            {
                GroupData group = data.Groups.FirstOrDefault(g => string.Equals(g.Name, user.Domain, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                    return "GRP_NOT_FOUND";
                if (!group.SignupAllowed)
                    return "SIGNUP_FOR_GROUP_DENIED";
                if (user.Login == null || !System.Text.RegularExpressions.Regex.IsMatch(user.Login, "^[A-Za-z0-9._-]{3,}$"))
                    return "INVALID_LOGIN";
                if (data.Users.Any(u => string.Equals(u.Login, user.Login, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(u.Domain, group.Name, StringComparison.OrdinalIgnoreCase)))
                    return "LOGIN_IN_USE";
                string pw = user.Password ?? "";
                if (pw.Length < 8 || !pw.Any(char.IsLetter) || !pw.Any(char.IsDigit))
                    return "WEAK_PASSWORD";
                if (user.Email == null || !System.Text.RegularExpressions.Regex.IsMatch(user.Email, @"^[^@\s]+@[^@\s]+\.[^@\s.]+$"))
                    return "INVALID_EMAIL_ADDRESS";
                user.Domain = group.Name;
                data.Users.Add(user);
                SaveData();
                return "OK";
            }
        }

        private void SaveData()
        {
            string tmp = dataFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, JsonOptions));
            File.Move(tmp, dataFile, true);
        }

        #endregion

        #region sessions

        public SessionInfo NewSession(UserData user)
        {
            SessionInfo session = new SessionInfo { Id = NewHex(16), UserKey = user.Key, Aes = RandomNumberGenerator.GetBytes(32) };
            sessions[session.Id] = session;
            return session;
        }

        public SessionInfo FindSession(string id)
        {
            SessionInfo session;
            return id != null && sessions.TryGetValue(id, out session) ? session : null;
        }

        #endregion

        #region uploads

        public string DataPath(string id) => Path.Combine(UploadDir, id + ".data");

        private string MetaPath(string id) => Path.Combine(UploadDir, id + ".json");

        /// <summary>An upload's metadata, or null for an unknown id.</summary>
        public UploadMeta FindUpload(string id)
        {
            if (string.IsNullOrEmpty(id) || !System.Text.RegularExpressions.Regex.IsMatch(id, "^[0-9a-f]+$"))
                return null;
            string path = MetaPath(id);
            return File.Exists(path) ? JsonSerializer.Deserialize<UploadMeta>(File.ReadAllText(path), JsonOptions) : null;
        }

        public void SaveUpload(UploadMeta meta)
        {
            if (!File.Exists(DataPath(meta.Id)))
                File.WriteAllBytes(DataPath(meta.Id), new byte[0]);
            File.WriteAllText(MetaPath(meta.Id), JsonSerializer.Serialize(meta, JsonOptions));
        }

        public void DeleteUpload(string id)
        {
            File.Delete(DataPath(id));
            File.Delete(MetaPath(id));
        }

        /// <summary>Bytes of the upload held now.</summary>
        public long HeldBytes(string id)
        {
            FileInfo file = new FileInfo(DataPath(id));
            return file.Exists ? file.Length : 0;
        }

        /// <summary>Serializes the work on one upload.</summary>
        public SemaphoreSlim UploadLock(string id) => uploadLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));

        #endregion
    }
}
