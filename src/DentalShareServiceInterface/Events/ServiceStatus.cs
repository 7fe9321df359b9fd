/*
 * Serializable event pairing a service name with a free-text status, both set once in the
 * constructor and sent to listeners.
 */
using System;
using System.Runtime.Serialization;

namespace DentalShareServiceInterface.Events
{
    /// <summary>
    /// The service is starting, started, ...
    /// </summary>
    [DataContract]
    public class ServiceStatus : IEventMessage
    {
        public ServiceStatus(String service, String status)
        {
            Service = service;
            Status = status;
        }

        /// <summary>
        /// Private setters keep the values fixed in code, while the data contract still fills them
        /// when deserializing.
        /// </summary>
        [DataMember] public String Service { get; private set; }
        [DataMember] public String Status { get; private set; }
    }
}
