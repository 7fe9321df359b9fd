using System;
using DentalShareCommunication.DentalShareWS;
using DentalShareUtils;
using System.Xml.Serialization;

namespace DentalShareService.V10
{
	/// <summary>
	/// Keep the information required for fault recovery of upload jobs
	/// </summary>
	
	internal class UploadCancel
	{
		private uploadGrant _grant;
		private string _userlogin;
		private string _userdomain;
		private string _cryptedpwd;
		[XmlIgnore]
		private string _userpasswd;
		private string _jobKey;
		private bool _finalizingUnknown;

		private static XStreamUtil<UploadCancel> _xstream = null;
		private static XStreamUtil<UploadCancel> XStream {
			get {
				if (_xstream == null) {
					_xstream = new XStreamUtil<UploadCancel>();
				}
				return _xstream;
			}
		}

		public uploadGrant Grant => _grant;
		public string UserLogin => _userlogin;
		public string UserDomain => _userdomain;
		public string UserPasswd {
			get {
				// When only the encrypted form is set, the password is decrypted on first access
				// and cached.
				if (_userpasswd == null)
					_userpasswd = Utils.DecryptPwd(_cryptedpwd);
				return _userpasswd;
			}
		}
		public string JobKey => _jobKey;
		public bool finalizingUnknown => _finalizingUnknown;


		private UploadCancel() { }

		/// <summary>
		/// Constructor for data lost on power cut while cancelling an upload job
		/// </summary>
		/// <param name="login">user login</param>
		/// <param name="domain">user login domain</param>	
		/// <param name="passwd">user login password</param>
		/// <param name="grant">All information required to locate the <see cref="Session"/>.</param>
		/// <param name="jobKey">The <see cref="UploadJobData.UploadID"/></param>
		/// <param name="finalizingUnknown">
		/// true until final message "upload job finished!", else false.
		/// </param>
		public UploadCancel(string login, string domain, string passwd, uploadGrant grant, string jobKey, bool finalizingUnknown)
		{
			// Empty strings are rejected like null; jobKey is not checked and may be null.
			if (String.IsNullOrEmpty(login))
				throw new ArgumentNullException("login");

			if (String.IsNullOrEmpty(domain))
				throw new ArgumentNullException("domain");

			if (String.IsNullOrEmpty(passwd))
				throw new ArgumentNullException("passwd");

			if (grant == null)
				throw new ArgumentNullException("grant");

			_userlogin = login;
			_userdomain = domain;
			_userpasswd = passwd;
			// Both forms are kept, so UserPasswd on this instance never needs to decrypt.
			_cryptedpwd = Utils.EncryptPwd(passwd);

			_grant = grant;
			_jobKey = jobKey;
			_finalizingUnknown = finalizingUnknown;
		}
		
		/// <summary>
		/// Load the persisted data from file <paramref name="filename"/>.
		/// </summary>
		/// <param name="filename">deserialize data from this file</param>
		public static UploadCancel Load(String filename)
		{
			return XStream.Load(filename);
		}

		/// <summary>
		/// Save the data.
		/// </summary>
		/// <param name="data">The data to be serialized.</param>
		/// <param name="filename">serialize data to this file</param>
		public static void Save(UploadCancel data, String filename)
		{
			XStream.Save(data, filename);
		}
	}
}
