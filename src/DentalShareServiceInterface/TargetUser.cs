using System;
using System.Runtime.Serialization;

namespace DentalShareServiceInterface
{
    /// <summary>
    /// A user one may send files to.
    /// </summary>
    [DataContract]
    public class TargetUser
    {
        /// <summary>"login@domain"</summary>
        [DataMember] public String UserName { get; set; }
        [DataMember] public String DisplayName { get; set; }
        [DataMember] public String URL { get; set; }
        [DataMember] public String ImgURL { get; set; }
        [DataMember] public String Description { get; set; }
        [DataMember] public Service[] Services { get; set; }
        [DataMember] public PropertyInfo[] PropertyInfo { get; set; }
    }

    /// <summary>
    /// A service a target user offers.
    /// </summary>
    [DataContract]
    public class Service
    {
        public Service(String technicalName, String description)
        {
            TechnicalName = technicalName;
            Description = description;
        }

        [DataMember] public String TechnicalName { get; private set; }
        [DataMember] public String Description { get; private set; }
    }

    /// <summary>
    /// Name, change time and hash of a property of a target user.
    /// </summary>
    [DataContract]
    public class PropertyInfo
    {
        public PropertyInfo(String propertyName, DateTime lastChanged, String hash)
        {
            PropertyName = propertyName;
            LastChanged = lastChanged;
            Hash = hash;
        }

        [DataMember] public String PropertyName { get; private set; }
        [DataMember] public DateTime LastChanged { get; private set; }
        [DataMember] public String Hash { get; private set; }
    }

    /// <summary>
    /// A property of a target user with its content.
    /// </summary>
    [DataContract]
    public class Property : PropertyInfo
    {
        public Property(String propertyName, DateTime lastChanged, String hash)
            : base(propertyName, lastChanged, hash)
        {
        }

        [DataMember] public String Content { get; set; }
    }
}
