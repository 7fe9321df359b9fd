/*
 * Turns the text body of an upload reply into typed fields. The constructor splits the reply into
 * lines and splits each line at its first '='. Known keys fill the return code, continue code, id,
 * resume offset, file length and message, and any other line is appended to Others. Enum values
 * that fail to parse fall back to Undefined.
 */
using System;
using System.Linq;

namespace DentalShareService
{
    public delegate void SendMessage (DentalShareServiceInterface.Events.IEventMessage msg);

    internal class UploadResult
    {
        /// <summary>
        /// Splitting on both characters and dropping empty entries handles CRLF and LF line endings
        /// alike.
        /// </summary>
        private static readonly char[] _LineSep = "\r\n".ToCharArray();
        private static readonly char[] _KeySep = "=".ToCharArray();

        private UploadReturnCode _returnCode;
        private UploadContinueCode _continueCode;
        private string _fileId = "";
        /// <summary>
        /// -1 means the reply did not contain the key.
        /// </summary>
        private long _resumeOn = -1;
        private long _fileLength = -1;
        private string _message = "";
        private string _others = "";


        public UploadResult(string response)
        {
            // An empty reply, such as the empty string GetResponseMsg returns, is rejected here.
            if (string.IsNullOrEmpty(response)) throw new ArgumentNullException("response");

            // Server response is expected to be key/value pairs separated by newlines, example (OK):
            // id=123;225a697e2cad40558c2e06c711e58327;25781
            // rc=1
            // cc=1
            // foo=bar
            
            // or (not OK):
            // id=123;225a697e2cad40558c2e06c711e58327;0
            // rc=4
            // cc=4
            // message=MD5 hash of file is not equal to the one received from TRS
            foreach (string l in response.Split(_LineSep, StringSplitOptions.RemoveEmptyEntries))
            {
                // The limit of two keeps later '=' in the value; for example, "message=a=b" gives
                // key message and value "a=b".
                string[] pair = l.Split(_KeySep, 2);
                if (pair.Length == 2)
                {
                    string key = pair[0].Trim();
                    string value = pair[1].Trim();
                    switch (key)
                    {
                        case "rc":
                        case "returnCode":
                            // Enum.Parse is case-sensitive and accepts names or numbers. "rc=1"
                            // gives Success and "rc=abc" gives Undefined, but "rc=99" yields the
                            // raw value 99 without an exception.
                            this._returnCode = TryParseEnum<UploadReturnCode>(value, UploadReturnCode.Undefined);
                            break;
                        case "cc":
                            this._continueCode = TryParseEnum<UploadContinueCode>(value, UploadContinueCode.Undefined);
                            break;                     
                        case "id":
                            this._fileId = value;
                            break;
                        case "resumeOn":
                            // Unlike the enum keys, a non-numeric value here throws
                            // FormatException out of the constructor.
                            this._resumeOn = Convert.ToInt64(value);
                            break;
                        case "fileLength":
                            this._fileLength = Convert.ToInt64(value);
                            break;
                        case "message":
                            // Repeated message lines accumulate, and each one is preceded by a
                            // newline, so a non-empty Message starts with a newline.
                            this._message += Environment.NewLine + value;
                            break;
                        default:
                            // Unknown keys keep the whole original line, not just the value.
                            this._others += Environment.NewLine + l;
                            break;
                    }
                }
                else { this._others += Environment.NewLine + l; }
            }
        }

        public UploadReturnCode ReturnCode { get { return this._returnCode; } }
        public UploadContinueCode ContinueCode { get { return this._continueCode; } }
        public string FileId { get { return _fileId; } }
        public long ResumeOn { get { return _resumeOn; } }
        public long FileLength { get { return _fileLength; } }
        public string Message { get { return _message; } }
        public string Others { get { return _others; } }

        /// <summary>
        /// Any exception from parsing yields the fallback instead.
        /// </summary>
        private static T TryParseEnum<T>(string value, T fallback)
        {
            try
            {
                return ParseEnum<T>(value);
            }
            catch
            {
                return fallback;
            }
        }

        private static T ParseEnum<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value);
        }
    }
}
