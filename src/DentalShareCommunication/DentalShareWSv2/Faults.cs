using System.Xml.Schema;
using System.Xml.Serialization;

namespace DentalShareCommunication.DentalShareWSv2
{
    // Fault details of the web service: the SOAP fault's detail element is named after the
    // type (service namespace) and holds the unqualified element "message".

    /// <summary>Fault detail: login, domain or password wrong.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class AuthenticationException
    {
        private string messageField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string message
        {
            get { return this.messageField; }
            set { this.messageField = value; }
        }
    }

    /// <summary>Fault detail: the upload belongs to another user.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class AuthorizationException
    {
        private string messageField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string message
        {
            get { return this.messageField; }
            set { this.messageField = value; }
        }
    }

    /// <summary>Fault detail: the session id is unknown or expired.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class InvalidSessionException
    {
        private string messageField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string message
        {
            get { return this.messageField; }
            set { this.messageField = value; }
        }
    }

    /// <summary>Fault detail: the uploaded data do not match length or checksum.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class FilesMissmatchException
    {
        private string messageField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string message
        {
            get { return this.messageField; }
            set { this.messageField = value; }
        }
    }

    /// <summary>Fault detail: the upload id is unknown.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class InvalidFileIdException
    {
        private string messageField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string message
        {
            get { return this.messageField; }
            set { this.messageField = value; }
        }
    }

    /// <summary>Fault detail: the user may not send to the recipient.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class InsufficientRightsException
    {
        private string messageField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string message
        {
            get { return this.messageField; }
            set { this.messageField = value; }
        }
    }

    /// <summary>Fault detail: the user or the property is unknown.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class UnknownPropertyException
    {
        private string messageField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string message
        {
            get { return this.messageField; }
            set { this.messageField = value; }
        }
    }

    /// <summary>Fault detail: the server failed.</summary>
    [XmlType(Namespace = WSv2.Namespace)]
    public partial class BackendException
    {
        private string messageField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string message
        {
            get { return this.messageField; }
            set { this.messageField = value; }
        }
    }
}
