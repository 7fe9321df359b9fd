/*
 * Holds what is needed to cancel one upload on its mirror servers later: login, domain, password,
 * upload id, mirror list, job key, creation time and the time a cancel succeeded. The password
 * lives both plain in memory and encrypted by Utils.EncryptPwd for storage; an object made by the
 * private constructor has only what is filled in later, and UserPasswd decrypts on first read.
 * Equality and hash code use the job key alone, so two objects for one job count as one in a set.
 */
using System;
using DentalShareCommunication.DentalShareWSv2;
using DentalShareUtils;

namespace DentalShareService
{
    /// <summary>
    /// An upload to cancel on its mirrors, kept (UploadCancel.hbm.xml) until one cancel succeeded.
    /// Two cancels of the same job are the same cancel.
    /// </summary>
    internal class UploadCancel
    {
        private String _jobKey;
        private String _userLogin;
        private String _userDomain;
        /// <summary>
        /// Base64 from Utils.EncryptPwd; its key comes from the machine name and a stored salt, so
        /// it decrypts only on the machine that wrote it.
        /// </summary>
        private String _cryptedPasswd;
        /// <summary>
        /// Plain password; null after the private constructor until the first UserPasswd read fills
        /// it.
        /// </summary>
        private String _userPasswd;
        private String _uploadId;
        private String[] _mirrors;
        private bool _finalizingUnknown;
        private DateTime _created;
        /// <summary>
        /// Null until SetSucceded stamps the local time.
        /// </summary>
        private DateTime? _succeded;

        private UploadCancel()
        {
        }

        public UploadCancel(String login, String domain, String passwd, String uploadId, MirrorList mirrorList,
            String jobKey, bool finalizingUnknown)
            : this(login, domain, passwd, uploadId, mirrorList, jobKey, finalizingUnknown, DateTime.Now)
        {
        }

        public UploadCancel(String login, String domain, String passwd, String uploadId, MirrorList mirrorList,
            String jobKey, bool finalizingUnknown, DateTime created)
        {
            _userLogin = login;
            _userDomain = domain;
            _userPasswd = passwd;
            // A null or empty password is kept as it is, since EncryptPwd gives such a value back
            // unchanged.
            _cryptedPasswd = Utils.EncryptPwd(passwd);
            _uploadId = uploadId;
            // A null mirrorList leaves _mirrors null, and Grant then carries null mirrors.
            _mirrors = mirrorList?.Mirrors;
            _jobKey = jobKey;
            _finalizingUnknown = finalizingUnknown;
            _created = created;
        }

        /// <summary>
        /// A new uploadGrant on each read; it holds the same _mirrors array, not a copy.
        /// </summary>
        public uploadGrant Grant => new uploadGrant { id = _uploadId, mirrors = _mirrors };
        public String UserLogin => _userLogin;
        public String UserDomain => _userDomain;
        public String UserPasswd
        {
            get
            {
                // Decrypts once and caches the result; DecryptPwd throws on text written on
                // another machine.
                if (_userPasswd == null)
                    _userPasswd = Utils.DecryptPwd(_cryptedPasswd);
                return _userPasswd;
            }
        }
        public String JobKey => _jobKey;
        public bool finalizingUnknown => _finalizingUnknown;

        // the database keeps the mirrors as one text
        private String MirrorsText
        {
            // Mirrors {"a","b"} are stored as "a\nb"; the setter splits on '\n' and takes the
            // array from the pool's list.
            get { return _mirrors == null ? null : String.Join("\n", _mirrors); }
            set { _mirrors = value == null ? null : MirrorListPool.GetMirrorList(value.Split('\n')).Mirrors; }
        }

        public void SetSucceded()
        {
            _succeded = DateTime.Now;
        }

        public override bool Equals(object obj)
        {
            // Only _jobKey is compared, so two cancels with a null key are equal.
            return obj is UploadCancel other && other._jobKey == _jobKey;
        }

        public override int GetHashCode()
        {
            // Null key gives 0, which keeps hashing in line with Equals for null keys.
            return _jobKey == null ? 0 : _jobKey.GetHashCode();
        }
    }
}
