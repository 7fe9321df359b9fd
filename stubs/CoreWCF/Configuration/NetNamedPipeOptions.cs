// Stand-in for CoreWCF (not served here): the base addresses the named-pipe endpoints listen under.
using System;
using System.Collections.Generic;

namespace CoreWCF.Configuration
{
    public class NetNamedPipeOptions
    {
        internal List<Uri> BaseAddresses { get; } = new List<Uri>();

        public void Listen(Uri baseAddress)
        {
            if (baseAddress == null || !baseAddress.IsAbsoluteUri || baseAddress.Scheme != "net.pipe")
            {
                throw new ArgumentException("A net.pipe:// base address is required: " + baseAddress, nameof(baseAddress));
            }
            BaseAddresses.Add(baseAddress);
        }
    }
}
