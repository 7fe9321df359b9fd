/*
 * Defines the request and response message of each web-service operation as WCF message contracts
 * that the XmlSerializer writes and reads. A request carries the session id first (login carries
 * the credentials instead), followed by the operation's argument. A response carries its answer in
 * a single member named return, spelled @return because return is a C# keyword. Session fills
 * requests through the constructors with arguments and reads only @return from responses. The
 * parameterless constructors let WCF create instances when it reads a message, and Order on each
 * MessageBodyMember fixes the element sequence inside the wrapper.
 */
using System.ServiceModel;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DentalShareCommunication.DentalShareWSv2
{
    // Wrapper messages of the document/literal wrapped operations: the request element is
    // named after the operation, the response element "<operation>Response" holding "return";
    // the parts are unqualified, as in the service's WSDL.

    [MessageContract(WrapperName = "login", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class loginRequest
    {
        /// <summary>
        /// Orders 0 to 2 put login, domain and password in this sequence. The XmlElement Form
        /// writes each element unqualified, even though the member names the service namespace.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string login;

        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 1)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string domain;

        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 2)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string password;

        public loginRequest()
        {
        }

        /// <summary>
        /// Session.Login passes its login, its domain and the password it read under its login
        /// lock.
        /// </summary>
        public loginRequest(string login, string domain, string password)
        {
            this.login = login;
            this.domain = domain;
            this.password = password;
        }
    }

    [MessageContract(WrapperName = "loginResponse", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class loginResponse
    {
        /// <summary>
        /// Session.Login treats a null result, or one with an empty sessionId, as a failed login:
        /// it logs a warning and returns false.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public loginResult @return;

        public loginResponse()
        {
        }

        public loginResponse(loginResult @return)
        {
            this.@return = @return;
        }
    }

    [MessageContract(WrapperName = "initUpload", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class initUploadRequest
    {
        /// <summary>
        /// Holds the id Session read before the call. After an InvalidSessionException, Session
        /// builds a fresh request with the new id, so this object is never reused.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string sessionId;

        /// <summary>
        /// The member name becomes the element name "request", which differs from the wrapper name
        /// initUpload.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 1)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public uploadRequest request;

        public initUploadRequest()
        {
        }

        public initUploadRequest(string sessionId, uploadRequest request)
        {
            this.sessionId = sessionId;
            this.request = request;
        }
    }

    [MessageContract(WrapperName = "initUploadResponse", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class initUploadResponse
    {
        /// <summary>
        /// Session.initUpload returns this grant to its caller as it is.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public uploadGrant @return;

        public initUploadResponse()
        {
        }

        public initUploadResponse(uploadGrant @return)
        {
            this.@return = @return;
        }
    }

    [MessageContract(WrapperName = "resumeUpload", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class resumeUploadRequest
    {
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string sessionId;

        /// <summary>
        /// The whole grant object goes back to the server, so every field it holds is written
        /// again, including the ones the server filled in earlier.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 1)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public uploadGrant grant;

        public resumeUploadRequest()
        {
        }

        public resumeUploadRequest(string sessionId, uploadGrant grant)
        {
            this.sessionId = sessionId;
            this.grant = grant;
        }
    }

    [MessageContract(WrapperName = "resumeUploadResponse", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class resumeUploadResponse
    {
        /// <summary>
        /// Session.resumeUpload returns this grant as it is, so the caller reads its progress
        /// fields from here.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public uploadGrant @return;

        public resumeUploadResponse()
        {
        }

        public resumeUploadResponse(uploadGrant @return)
        {
            this.@return = @return;
        }
    }

    [MessageContract(WrapperName = "finalizeUpload", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class finalizeUploadRequest
    {
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string sessionId;

        /// <summary>
        /// Carries the upload id together with the length and checksum that the server compares
        /// with the data it received.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 1)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public finalizeRequest request;

        public finalizeUploadRequest()
        {
        }

        public finalizeUploadRequest(string sessionId, finalizeRequest request)
        {
            this.sessionId = sessionId;
            this.request = request;
        }
    }

    [MessageContract(WrapperName = "finalizeUploadResponse", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class finalizeUploadResponse
    {
        /// <summary>
        /// With no body members, the response is only an empty finalizeUploadResponse wrapper, and
        /// Session.finalizeUpload returns nothing.
        /// </summary>
        public finalizeUploadResponse()
        {
        }
    }

    [MessageContract(WrapperName = "cancelUpload", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class cancelUploadRequest
    {
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string sessionId;

        /// <summary>
        /// Like resumeUpload, this sends the full grant rather than its id alone.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 1)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public uploadGrant grant;

        public cancelUploadRequest()
        {
        }

        public cancelUploadRequest(string sessionId, uploadGrant grant)
        {
            this.sessionId = sessionId;
            this.grant = grant;
        }
    }

    [MessageContract(WrapperName = "cancelUploadResponse", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class cancelUploadResponse
    {
        /// <summary>
        /// A bool is a value type, so this member can't be null the way the other answers can.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public bool @return;

        public cancelUploadResponse()
        {
        }

        public cancelUploadResponse(bool @return)
        {
            this.@return = @return;
        }
    }

    [MessageContract(WrapperName = "listTargetUsers", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class listTargetUsersRequest
    {
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string sessionId;

        public listTargetUsersRequest()
        {
        }

        public listTargetUsersRequest(string sessionId)
        {
            this.sessionId = sessionId;
        }
    }

    [MessageContract(WrapperName = "listTargetUsersResponse", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class listTargetUsersResponse
    {
        /// <summary>
        /// XmlElement named "return" on an array writes one return element per user directly in the
        /// wrapper, with no enclosing array element. Session turns a null array into an empty one.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public targetUser[] @return;

        public listTargetUsersResponse()
        {
        }

        public listTargetUsersResponse(targetUser[] @return)
        {
            this.@return = @return;
        }
    }

    [MessageContract(WrapperName = "getUserProperty", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class getUserPropertyRequest
    {
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string sessionId;

        /// <summary>
        /// login and domain are passed separately from the session, so they name whatever user the
        /// caller chooses, not necessarily the session's own user.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 1)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string login;

        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 2)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string domain;

        /// <summary>
        /// The requested property's name. If the user or the property is unknown, the operation
        /// declares an UnknownPropertyException fault.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 3)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string propertyName;

        public getUserPropertyRequest()
        {
        }

        public getUserPropertyRequest(string sessionId, string login, string domain, string propertyName)
        {
            this.sessionId = sessionId;
            this.login = login;
            this.domain = domain;
            this.propertyName = propertyName;
        }
    }

    [MessageContract(WrapperName = "getUserPropertyResponse", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class getUserPropertyResponse
    {
        /// <summary>
        /// Carries the property together with its content, unlike the propertyInfo entries of a
        /// targetUser.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public property @return;

        public getUserPropertyResponse()
        {
        }

        public getUserPropertyResponse(property @return)
        {
            this.@return = @return;
        }
    }

    [MessageContract(WrapperName = "getConfigOverrides", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class getConfigOverridesRequest
    {
        /// <summary>
        /// The session id is the only part of this request.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string sessionId;

        public getConfigOverridesRequest()
        {
        }

        public getConfigOverridesRequest(string sessionId)
        {
            this.sessionId = sessionId;
        }
    }

    [MessageContract(WrapperName = "getConfigOverridesResponse", WrapperNamespace = WSv2.Namespace, IsWrapped = true)]
    public partial class getConfigOverridesResponse
    {
        /// <summary>
        /// The overrides are written the same way as listTargetUsers: repeated return elements with
        /// no enclosing element. Session turns a null array into an empty one.
        /// </summary>
        [MessageBodyMember(Namespace = WSv2.Namespace, Order = 0)]
        [XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public configOverride[] @return;

        public getConfigOverridesResponse()
        {
        }

        public getConfigOverridesResponse(configOverride[] @return)
        {
            this.@return = @return;
        }
    }
}
