// Stand-in for CoreWCF (not served here): the fault exceptions a service throws; the pipe
// listener sends their reason (and detail) back to the caller.
using System;

namespace CoreWCF
{
    public class FaultException : Exception
    {
        public FaultException(string reason)
            : base(reason)
        {
        }

        // Set by FaultException<TDetail>(detail, reason, code); not sent over the pipe.
        public FaultCode Code { get; protected set; }
    }

    public class FaultException<TDetail> : FaultException
    {
        public FaultException(TDetail detail, string reason)
            : base(reason)
        {
            Detail = detail;
        }

        public FaultException(TDetail detail, string reason, FaultCode code)
            : base(reason)
        {
            Detail = detail;
            Code = code;
        }

        public TDetail Detail { get; }
    }

    public class FaultCode
    {
        public FaultCode(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
