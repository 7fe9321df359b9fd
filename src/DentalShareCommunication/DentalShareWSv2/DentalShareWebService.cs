/*
 * Declares the SOAP operations a Session calls on a file server. Session builds a ChannelFactory
 * of DentalShareWebServiceChannel from a BasicHttpBinding on the server URL plus the web-service
 * path. Each call opens its own channel, sends one wrapped request message and closes the channel.
 * login needs no session; every other operation takes the session id that login returns, and
 * Session logs in again and retries once when one of them answers with an InvalidSessionException
 * fault. A declared fault arrives as FaultException<T> holding the detail type named in its
 * FaultContract.
 */
using System.ServiceModel;

namespace DentalShareCommunication.DentalShareWSv2
{
    /// <summary>
    /// Client side of the file server's SOAP web service V2 (document/literal wrapped,
    /// XmlSerializer format), laid out as a generated client proxy has it.
    /// Endpoint: &lt;server&gt;/backend/ws/v2. Every operation but <see cref="login"/>
    /// takes the session id of a login first.
    /// </summary>
    [ServiceContract(Namespace = WSv2.Namespace, ConfigurationName = "DentalShareWSv2.DentalShareWebService")]
    [XmlSerializerFormat(SupportFaults = true)]
    public interface DentalShareWebService
    {
        /// <summary>
        /// Action "" sends an empty SOAPAction, and ReplyAction "*" accepts the reply whatever its
        /// action. The FaultContract names must match the detail element names of the server's
        /// faults; otherwise a fault arrives as a plain FaultException instead of
        /// FaultException&lt;T&gt;.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [FaultContract(typeof(AuthenticationException), Action = "", Name = "AuthenticationException")]
        [FaultContract(typeof(BackendException), Action = "", Name = "BackendException")]
        [XmlSerializerFormat(SupportFaults = true)]
        loginResponse login(loginRequest request);

        /// <summary>
        /// Starts an upload from an uploadRequest. The grant it returns is what resumeUpload and
        /// cancelUpload take back, and its id is what a finalizeRequest carries.
        /// InsufficientRightsException is the fault only this operation adds.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [FaultContract(typeof(InvalidSessionException), Action = "", Name = "InvalidSessionException")]
        [FaultContract(typeof(InsufficientRightsException), Action = "", Name = "InsufficientRightsException")]
        [FaultContract(typeof(BackendException), Action = "", Name = "BackendException")]
        [XmlSerializerFormat(SupportFaults = true)]
        initUploadResponse initUpload(initUploadRequest request);

        /// <summary>
        /// Takes a grant and returns a grant whose resumePosition, isBlocked and isFinished fields
        /// the caller can read. An unknown id faults with InvalidFileIdException, and a grant the
        /// user may not touch faults with AuthorizationException.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [FaultContract(typeof(InvalidSessionException), Action = "", Name = "InvalidSessionException")]
        [FaultContract(typeof(InvalidFileIdException), Action = "", Name = "InvalidFileIdException")]
        [FaultContract(typeof(AuthorizationException), Action = "", Name = "AuthorizationException")]
        [FaultContract(typeof(BackendException), Action = "", Name = "BackendException")]
        [XmlSerializerFormat(SupportFaults = true)]
        resumeUploadResponse resumeUpload(resumeUploadRequest request);

        /// <summary>
        /// The response message has no body parts, so success shows only as the absence of a fault.
        /// FilesMissmatchException is declared on this operation alone.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [FaultContract(typeof(InvalidSessionException), Action = "", Name = "InvalidSessionException")]
        [FaultContract(typeof(InvalidFileIdException), Action = "", Name = "InvalidFileIdException")]
        [FaultContract(typeof(AuthorizationException), Action = "", Name = "AuthorizationException")]
        [FaultContract(typeof(FilesMissmatchException), Action = "", Name = "FilesMissmatchException")]
        [FaultContract(typeof(BackendException), Action = "", Name = "BackendException")]
        [XmlSerializerFormat(SupportFaults = true)]
        finalizeUploadResponse finalizeUpload(finalizeUploadRequest request);

        /// <summary>
        /// Takes the whole grant, not just its id, and answers with a bool that Session passes
        /// through unchanged.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [FaultContract(typeof(InvalidSessionException), Action = "", Name = "InvalidSessionException")]
        [FaultContract(typeof(InvalidFileIdException), Action = "", Name = "InvalidFileIdException")]
        [FaultContract(typeof(AuthorizationException), Action = "", Name = "AuthorizationException")]
        [FaultContract(typeof(BackendException), Action = "", Name = "BackendException")]
        [XmlSerializerFormat(SupportFaults = true)]
        cancelUploadResponse cancelUpload(cancelUploadRequest request);

        /// <summary>
        /// Needs only the session id. Session turns a null answer into an empty array.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [FaultContract(typeof(InvalidSessionException), Action = "", Name = "InvalidSessionException")]
        [FaultContract(typeof(BackendException), Action = "", Name = "BackendException")]
        [XmlSerializerFormat(SupportFaults = true)]
        listTargetUsersResponse listTargetUsers(listTargetUsersRequest request);

        /// <summary>
        /// UnknownPropertyException is declared only here, so only this call can surface
        /// FaultException&lt;UnknownPropertyException&gt;.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [FaultContract(typeof(InvalidSessionException), Action = "", Name = "InvalidSessionException")]
        [FaultContract(typeof(UnknownPropertyException), Action = "", Name = "UnknownPropertyException")]
        [FaultContract(typeof(BackendException), Action = "", Name = "BackendException")]
        [XmlSerializerFormat(SupportFaults = true)]
        getUserPropertyResponse getUserProperty(getUserPropertyRequest request);

        /// <summary>
        /// As with listTargetUsers, Session turns a null answer into an empty array.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [FaultContract(typeof(InvalidSessionException), Action = "", Name = "InvalidSessionException")]
        [FaultContract(typeof(BackendException), Action = "", Name = "BackendException")]
        [XmlSerializerFormat(SupportFaults = true)]
        getConfigOverridesResponse getConfigOverrides(getConfigOverridesRequest request);
    }

    /// <summary>Channel type of the contract, as a generated proxy declares it.</summary>
    public interface DentalShareWebServiceChannel : DentalShareWebService, IClientChannel
    {
    }

    /// <summary>
    /// Every ServiceContract, MessageContract, XmlType and MessageBodyMember in this namespace
    /// takes its namespace from this constant. Changing it renames every wrapper element and type
    /// at once, and they would then no longer match the service's WSDL.
    /// </summary>
    internal static class WSv2
    {
        /// <summary>Target namespace of the service's WSDL.</summary>
        public const string Namespace = "http://v2.ws.backend.dentalshare/";
    }
}
