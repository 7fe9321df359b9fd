using System;
using System.Net;

namespace DentalShareService
{
	/// <summary>
	/// Values are explicit because rc may arrive as a number, which Enum.Parse maps directly.
	/// </summary>
	enum UploadReturnCode
	{
		Undefined = 0,
		Success = 1,
		UnexpectedErrorCatchAll = 2,
		UnexpectedErrorDidNotFinish = 3,
		ClientSentNoMultiPart = 4,
		ClientSentOtherThanFormField = 5,
		ClientSentInvalidMultiPart = 6,
		ClientSentUnparsableParameter = 7,
		ClientMissedMandatoryParameter = 8,
		ClientSentNoResumePosition = 9,
		ClientSentInvalidSession = 10,
		ClientSentInvalidResumePosition = 11,
		ClientSentInvalidFileId = 12,
		ClientSentDeletedFileId = 13,
		ClientSentBlockedFileId = 14,
		ClientActionNotAllowed = 15,
		ClientSpeedViolation = 16,
		ServerFoundInvalidMetaData = 17,
		ServerFoundDataFileLocked = 18,
		ServerIoException = 19,
		ServerFoundFinishedUpload = 20,
		ServerFoundDeletedUpload = 21,
		ServerCatchAll = 22,

	};

	enum UploadContinueCode
	{
		Undefined = 0,
		Continue = 1,
		Wait = 2,
		Retry = 3,
		Login = 4,
		Stop = 5
	};

	/// <summary> Encapsulates the udload result.</summary>
	class UploadResult
	{
		private static readonly char[] _LineSep = "\r\n".ToCharArray();
		private static readonly char[] _KeySep = "=".ToCharArray();

		/// <summary>
		/// The default value is 0, which is Undefined until the response sets it.
		/// </summary>
		private UploadReturnCode _returnCode = new UploadReturnCode();
		private UploadContinueCode _continueCode = new UploadContinueCode();

		private string _fileId = "";
		/// <summary>
		/// -1 marks a field the response did not contain.
		/// </summary>
		private long _resumeOn = -1L;
		private long _fileLength = -1L;

		private string _message = "";
		private string _others = "";

		private HttpStatusCode _httpCode;
		private string _httpReasonPhrase;

		/// <summary>
		/// Parse the upload result from the <see cref="HttpResponseMessage"/>.
		/// </summary>
		/// <param name="httpCode">Http status code</param>
		/// <param name="reason">Http status reason phrase</param>
		/// <param name="message">Response message body</param>
		public UploadResult(HttpStatusCode httpCode, string reason, string message)
		{
			// A null message always throws; an empty one is accepted only with a non-OK status.
			if (message == null || (httpCode == HttpStatusCode.OK && string.IsNullOrEmpty(message)))
				throw new ArgumentNullException("message");

			_httpCode = httpCode;
			_httpReasonPhrase = reason;

			// Splitting on both CR and LF with empty entries removed handles CRLF, bare LF and
			// blank lines alike.
			string[] lines = message.Split(_LineSep, StringSplitOptions.RemoveEmptyEntries);
			foreach (var line in lines) {

				// Splits only at the first '=', so "message=a=b" yields key "message" and value
				// "a=b".
				string[] keyNvalue = line.Split(_KeySep, 2);

				if (keyNvalue.Length == 2) {
					string key = keyNvalue[0].Trim();
					string value = keyNvalue[1].Trim();
					switch (key) {
						case "rc":
						case "returnCode":
							// Unknown names fall back to Undefined; an undeclared number such as
							// "99" still parses.
							_returnCode = TryParseEnum<UploadReturnCode>(value, UploadReturnCode.Undefined);
							continue;
						case "cc":
							_continueCode = TryParseEnum<UploadContinueCode>(value, UploadContinueCode.Undefined);
							continue;
						case "id":
							_fileId = value;
							continue;
						case "resumeOn":
							// Unlike rc and cc, a non-numeric value here throws FormatException
							// out of the constructor.
							_resumeOn = Convert.ToInt64(value);
							continue;
						case "fileLength":
							_fileLength = Convert.ToInt64(value);
							continue;
						case "message":
							// Each message line is prefixed with a newline, so a non-empty Message
							// starts with one.
							_message = _message + Environment.NewLine + value;
							continue;
						default:
							_others = _others + Environment.NewLine + line;
							continue;
					}
				}

				// Lines without '=' are kept in Others.
				_others = _others + Environment.NewLine + line;
			}
		}

		private static T TryParseEnum<T>(string value, T fallback)
		{
			try {
				return ParseEnum<T>(value);
			} catch {
				return fallback;
			}
		}

		private static T ParseEnum<T>(string value)
		{
			return (T)Enum.Parse(typeof(T), value);
		}

		/// <summary>
		/// What to do next after the response message recived.
		/// <list type="bullet">
		/// <listheader><term>ReturnCode</term><description>What to do</description></listheader>
		/// <item><term>Continue</term><description>Resume transfer</description></item>
		/// <item><term>Wait</term><description>Wait for the configured time</description></item>
		/// <item><term>Retry</term><description>Retry imediatly</description></item>
		/// <item><term>Login</term><description>Try to login, wait for configured time if it fails.</description></item>
		/// <item><term>Stop</term><description>Stop upload job</description></item>
		/// </list>
		/// </summary>
		public UploadContinueCode ContinueCode => _continueCode;

		/// <summary> Internal upload status code</summary>
		public UploadReturnCode ReturnCode => _returnCode;

		/// <summary> The file id which was uploaded</summary>
		public string FileId => _fileId;

		/// <summary> Resuming upload position after failed upload </summary>
		public long ResumeOn => _resumeOn;

		/// <summary> The file size on the server side</summary>
		public long FileLength => _fileLength;

		/// <summary> Message from the server leads to problems.</summary>
		public string Message => _message;

		/// <summary> Speacial message from the server for service developers.</summary>
		public string Others => _others;

		/// <summary> Http status code integer value</summary>
		public int HttpCodeNum => Convert.ToInt32(_httpCode);

		/// <summary> Http status code </summary>
		public HttpStatusCode HttpCode => _httpCode;

		/// <summary> Http status reason phrase</summary>
		public string HttpReasonPhrase => _httpReasonPhrase;
	}
}
