using System;
using System.Runtime.Serialization;

namespace DentalShareServiceInterface
{
    /// <summary>
    /// Fault detail of a failed operation.
    /// </summary>
    [DataContract]
    public class DentalShareFault
    {
        public DentalShareFault(String message)
        {
            Message = message;
        }

        public DentalShareFault(Exception e)
            : this(e.Message)
        {
        }

        [DataMember] public String Message { get; private set; }
    }

    /// <summary>No job with the given id.</summary>
    [DataContract]
    public class UnknownJobFault
    {
    }

    /// <summary>The job belongs to another user.</summary>
    [DataContract]
    public class WrongUserFault
    {
    }

    /// <summary>Login or password were refused by the server.</summary>
    [DataContract]
    public class AuthenticationFault
    {
    }

    /// <summary>The server has no such property.</summary>
    [DataContract]
    public class UnknownPropertyFault
    {
        public UnknownPropertyFault(String message)
        {
            Message = message;
        }

        [DataMember] public String Message { get; private set; }
    }

    /// <summary>No server could be reached.</summary>
    [DataContract]
    public class ServerUnreachableFault
    {
    }
}
