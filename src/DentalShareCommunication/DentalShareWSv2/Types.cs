/*
 * Declares the data types the web-service messages carry. The XmlSerializer writes each one as an
 * element sequence in the service namespace with unqualified child elements. loginResult gives the
 * session values that Session stores. uploadRequest opens an upload, uploadGrant identifies it in
 * resumeUpload and cancelUpload, and finalizeRequest closes it by id. targetUser, service,
 * propertyInfo, property and configOverride carry the answers about target users, properties and
 * configuration. Element names come from the property names, so renaming a property changes what
 * is sent and read.
 */
using System.Xml.Schema;
using System.Xml.Serialization;

// lower-case type names as in the service's WSDL
#pragma warning disable CS8981

namespace DentalShareCommunication.DentalShareWSv2
{
    /// <summary>Answer of login: the session id, the session's AES-256 key (64 hex chars) and the chunk upload URL.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class loginResult
    {
        /// <summary>
        /// Session.Login copies all three values after a login whose sessionId is not empty.
        /// </summary>
        private string sessionIdField;
        private string sessionAesField;
        private string uploadUrlField;

        /// <summary>
        /// Once one member of a type has Order, the XmlSerializer requires Order on every element
        /// member of that type. A property added to any type here therefore needs an Order too, and
        /// the numbers set the element sequence.
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string sessionId
        {
            get { return this.sessionIdField; }
            set { this.sessionIdField = value; }
        }

        /// <summary>
        /// Session exposes this unchanged as SessionAes; nothing here checks its length or format.
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 1)]
        public string sessionAes
        {
            get { return this.sessionAesField; }
            set { this.sessionAesField = value; }
        }

        /// <summary>
        /// Session exposes this as UploadUrl. It is the address the chunks are sent to, separate
        /// from the web-service endpoint.
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 2)]
        public string uploadUrl
        {
            get { return this.uploadUrlField; }
            set { this.uploadUrlField = value; }
        }
    }

    /// <summary>Asks to start the upload of one file to a recipient.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class uploadRequest
    {
        private string fileNameField;
        private long originalLengthField;
        private string originalHashField;
        private string toUserField;
        private string fileAesField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string fileName
        {
            get { return this.fileNameField; }
            set { this.fileNameField = value; }
        }

        /// <summary>
        /// Typed xs:long, so lengths above the int range fit. A missing element leaves the value at
        /// 0.
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 1)]
        public long originalLength
        {
            get { return this.originalLengthField; }
            set { this.originalLengthField = value; }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 2)]
        public string originalHash
        {
            get { return this.originalHashField; }
            set { this.originalHashField = value; }
        }

        /// <summary>
        /// Names the recipient. initUpload declares the InsufficientRightsException fault for a
        /// recipient the user may not send to.
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 3)]
        public string toUser
        {
            get { return this.toUserField; }
            set { this.toUserField = value; }
        }

        /// <summary>
        /// uploadGrant carries a fileAes element as well, so the value can be read back from the
        /// grant the server returns.
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 4)]
        public string fileAes
        {
            get { return this.fileAesField; }
            set { this.fileAesField = value; }
        }
    }

    /// <summary>An upload on the file server: its id, the servers holding it and how far it got.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class uploadGrant
    {
        /// <summary>
        /// The fields a resumeUpload or cancelUpload sends back are exactly these, because the
        /// whole grant object is serialized again.
        /// </summary>
        private string idField;
        private string[] mirrorsField;
        private string fileAesField;
        private long resumePositionField;
        private bool isBlockedField;
        private bool isFinishedField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string id
        {
            get { return this.idField; }
            set { this.idField = value; }
        }

        /// <summary>
        /// An array under XmlElement becomes one mirrors element per entry with no enclosing
        /// element. An empty or null array writes none.
        /// </summary>
        [XmlElement("mirrors", Form = XmlSchemaForm.Unqualified, Order = 1)]
        public string[] mirrors
        {
            get { return this.mirrorsField; }
            set { this.mirrorsField = value; }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 2)]
        public string fileAes
        {
            get { return this.fileAesField; }
            set { this.fileAesField = value; }
        }

        /// <summary>
        /// An xs:long position in the upload. A missing element leaves it at 0, which reads the
        /// same as "start from the beginning".
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 3)]
        public long resumePosition
        {
            get { return this.resumePositionField; }
            set { this.resumePositionField = value; }
        }

        /// <summary>
        /// Plain bools are never null; a missing element leaves them false.
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 4)]
        public bool isBlocked
        {
            get { return this.isBlockedField; }
            set { this.isBlockedField = value; }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 5)]
        public bool isFinished
        {
            get { return this.isFinishedField; }
            set { this.isFinishedField = value; }
        }
    }

    /// <summary>Closes an upload: the length and SHA-256 checksum (hex) of the uploaded data.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class finalizeRequest
    {
        private string idField;
        private long lengthField;
        private string checksumField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string id
        {
            get { return this.idField; }
            set { this.idField = value; }
        }

        /// <summary>
        /// Typed xs:long, like originalLength. The finalizeUpload operation declares
        /// FilesMissmatchException for data that don't match.
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 1)]
        public long length
        {
            get { return this.lengthField; }
            set { this.lengthField = value; }
        }

        /// <summary>
        /// A plain string; the hex format is a convention between client and server that nothing
        /// here checks.
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 2)]
        public string checksum
        {
            get { return this.checksumField; }
            set { this.checksumField = value; }
        }
    }

    /// <summary>A user the logged-in user may send files to.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class targetUser
    {
        /// <summary>
        /// These names start with a capital letter, unlike the other types here. Since element
        /// names follow property names, the XML expects UserId, DisplayName and so on in exactly
        /// this case.
        /// </summary>
        private string UserIdField;
        private string DisplayNameField;
        private string URLField;
        private string ImgURLField;
        private string DescriptionField;
        private service[] ServicesField;
        private propertyInfo[] PropertyInfoField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string UserId
        {
            get { return this.UserIdField; }
            set { this.UserIdField = value; }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 1)]
        public string DisplayName
        {
            get { return this.DisplayNameField; }
            set { this.DisplayNameField = value; }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 2)]
        public string URL
        {
            get { return this.URLField; }
            set { this.URLField = value; }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 3)]
        public string ImgURL
        {
            get { return this.ImgURLField; }
            set { this.ImgURLField = value; }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 4)]
        public string Description
        {
            get { return this.DescriptionField; }
            set { this.DescriptionField = value; }
        }

        /// <summary>
        /// One Services element per entry, written directly inside the targetUser element with no
        /// enclosing element.
        /// </summary>
        [XmlElement("Services", Form = XmlSchemaForm.Unqualified, Order = 5)]
        public service[] Services
        {
            get { return this.ServicesField; }
            set { this.ServicesField = value; }
        }

        /// <summary>
        /// The property shares its name with its type apart from case. The XML element is
        /// "PropertyInfo" and each entry holds only a name, a time and a hash, with no content.
        /// </summary>
        [XmlElement("PropertyInfo", Form = XmlSchemaForm.Unqualified, Order = 6)]
        public propertyInfo[] PropertyInfo
        {
            get { return this.PropertyInfoField; }
            set { this.PropertyInfoField = value; }
        }
    }

    /// <summary>A service a target user offers.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class service
    {
        private string TechnicalNameField;
        private string DescriptionField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string TechnicalName
        {
            get { return this.TechnicalNameField; }
            set { this.TechnicalNameField = value; }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 1)]
        public string Description
        {
            get { return this.DescriptionField; }
            set { this.DescriptionField = value; }
        }
    }

    /// <summary>Name, change time and hash of a user property, without its content.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class propertyInfo
    {
        private string propertyNameField;
        /// <summary>
        /// Read as xs:dateTime. A missing element leaves DateTime.MinValue.
        /// </summary>
        private System.DateTime lastChangedField;
        private string hashField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string propertyName
        {
            get { return this.propertyNameField; }
            set { this.propertyNameField = value; }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 1)]
        public System.DateTime lastChanged
        {
            get { return this.lastChangedField; }
            set { this.lastChangedField = value; }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 2)]
        public string hash
        {
            get { return this.hashField; }
            set { this.hashField = value; }
        }
    }

    /// <summary>A user property with its content.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class property
    {
        /// <summary>
        /// These are the same first three fields as propertyInfo, plus content. The two types are
        /// separate and don't share a base class.
        /// </summary>
        private string propertyNameField;
        private System.DateTime lastChangedField;
        private string hashField;
        private string contentField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string propertyName
        {
            get { return this.propertyNameField; }
            set { this.propertyNameField = value; }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 1)]
        public System.DateTime lastChanged
        {
            get { return this.lastChangedField; }
            set { this.lastChangedField = value; }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 2)]
        public string hash
        {
            get { return this.hashField; }
            set { this.hashField = value; }
        }

        /// <summary>
        /// Present only in this type; getUserProperty is the call that returns it.
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 3)]
        public string content
        {
            get { return this.contentField; }
            set { this.contentField = value; }
        }
    }

    /// <summary>One configuration value set on the server for the user's client.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class configOverride
    {
        private string keyField;
        private string[] valueField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string key
        {
            get { return this.keyField; }
            set { this.keyField = value; }
        }

        /// <summary>
        /// Repeated value elements with no enclosing element, so one key can carry several values.
        /// </summary>
        [XmlElement("value", Form = XmlSchemaForm.Unqualified, Order = 1)]
        public string[] value
        {
            get { return this.valueField; }
            set { this.valueField = value; }
        }
    }
}
