using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Configuration;
using log4net;
using log4net.Config;
using log4net.Repository;

namespace DentalShareUtils
{
    public static class Utils
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Layout of an encrypted password (before base64): salt | IV | AES-256-CBC-PKCS7 cipher text
        private const int PwdSaltLength = 16;
        private const int PwdIvLength = 16;
        private const int PwdKeyLength = 32;
        private const int PwdKdfIterations = 10000;
        private const string PwdKeyPurpose = "stored-password-v1";

        private const int DeleteRetryMs = 50;

        /// <summary>
        /// Configures log4net from the log4net section of the program's config file, with its log
        /// files in <paramref name="logDir"/> (null: the folder "logs" in the UploadTempDir).
        /// </summary>
        public static void InitLogDir(string logDir)
        {
            if (logDir == null)
                logDir = Path.Combine(DentalShareSettingsUtil.Instance.UploadTempDir, "logs");
            Directory.CreateDirectory(logDir);
            GlobalContext.Properties["LogDir"] = logDir;
            ILoggerRepository repository = LogManager.GetRepository(Assembly.GetEntryAssembly() ?? typeof(Utils).Assembly);
            XmlConfigurator.Configure(repository,
                new FileInfo(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath));
        }

        /// <summary>Lower-case hex text of <paramref name="bytes"/>; null gives null.</summary>
        public static string BytesToHexStr(byte[] bytes)
        {
            if (bytes == null)
                return null;
            return Convert.ToHexStringLower(bytes);
        }

        /// <summary>
        /// Bytes of a hex text (either case); null gives null. Throws <see cref="FormatException"/>
        /// on an odd length or a non-hex character.
        /// </summary>
        public static byte[] HexStrToBytes(string hex)
        {
            if (hex == null)
                return null;
            return Convert.FromHexString(hex);
        }

        /// <summary>
        /// Encrypts a password for keeping at rest: AES-256-CBC with a key derived by PBKDF2
        /// (SHA-256) from a value bound to this machine and a random salt that is stored with
        /// the value. Returns base64 of salt, IV and cipher text. Null or empty gives the same back.
        /// </summary>
        public static string EncryptPwd(string pwd)
        {
            if (String.IsNullOrEmpty(pwd))
                return pwd;

            byte[] salt = RandomNumberGenerator.GetBytes(PwdSaltLength);
            using (Aes aes = Aes.Create())
            {
                aes.Key = DerivePwdKey(salt);
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(pwd), aes.IV, PaddingMode.PKCS7);

                byte[] result = new byte[PwdSaltLength + PwdIvLength + cipher.Length];
                Buffer.BlockCopy(salt, 0, result, 0, PwdSaltLength);
                Buffer.BlockCopy(aes.IV, 0, result, PwdSaltLength, PwdIvLength);
                Buffer.BlockCopy(cipher, 0, result, PwdSaltLength + PwdIvLength, cipher.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// Reverses <see cref="EncryptPwd"/>. Null or empty gives the same back. Throws
        /// <see cref="FormatException"/> or <see cref="CryptographicException"/> on text that
        /// was not made by <see cref="EncryptPwd"/> on this machine.
        /// </summary>
        public static string DecryptPwd(string cryptedPwd)
        {
            if (String.IsNullOrEmpty(cryptedPwd))
                return cryptedPwd;

            byte[] data = Convert.FromBase64String(cryptedPwd);
            int cipherLength = data.Length - PwdSaltLength - PwdIvLength;
            if (cipherLength <= 0 || cipherLength % 16 != 0)
                throw new CryptographicException("Encrypted password has an invalid length");

            byte[] salt = new byte[PwdSaltLength];
            byte[] iv = new byte[PwdIvLength];
            byte[] cipher = new byte[cipherLength];
            Buffer.BlockCopy(data, 0, salt, 0, PwdSaltLength);
            Buffer.BlockCopy(data, PwdSaltLength, iv, 0, PwdIvLength);
            Buffer.BlockCopy(data, PwdSaltLength + PwdIvLength, cipher, 0, cipherLength);

            using (Aes aes = Aes.Create())
            {
                aes.Key = DerivePwdKey(salt);
                byte[] plain = aes.DecryptCbc(cipher, iv, PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(plain);
            }
        }

        private static byte[] DerivePwdKey(byte[] salt)
        {
            byte[] secret = Encoding.UTF8.GetBytes(PwdKeyPurpose + "|" + Environment.MachineName);
            return Rfc2898DeriveBytes.Pbkdf2(secret, salt, PwdKdfIterations, HashAlgorithmName.SHA256, PwdKeyLength);
        }

        /// <summary>
        /// Deletes a file or a folder (with its content when <paramref name="recursive"/>),
        /// trying again until it is gone or <paramref name="timeoutMs"/> has passed.
        /// Returns true when nothing is left at <paramref name="path"/>, also when nothing was there.
        /// </summary>
        public static bool TryDelete(string path, bool recursive, int timeoutMs)
        {
            if (String.IsNullOrEmpty(path))
                return true;

            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMs));
            Exception lastError = null;
            while (true)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Delete(path);
                    }
                    else if (Directory.Exists(path))
                    {
                        Directory.Delete(path, recursive);
                    }
                }
                catch (IOException ex)
                {
                    lastError = ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    lastError = ex;
                }

                if (!File.Exists(path) && !Directory.Exists(path))
                    return true;

                int remainingMs = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remainingMs <= 0)
                    break;
                Thread.Sleep(Math.Min(DeleteRetryMs, remainingMs));
            }

            log.Warn("Could not delete " + path + " within " + timeoutMs + " ms"
                + (lastError != null ? ": " + lastError.Message : ""));
            return false;
        }
    }
}
