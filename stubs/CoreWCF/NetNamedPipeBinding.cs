// Stand-in for CoreWCF (not served here): the named-pipe binding; the pipe listener enforces
// MaxReceivedMessageSize on requests, the other settings are only kept.
using System;
using CoreWCF.Channels;

namespace CoreWCF
{
    public enum TransferMode
    {
        Buffered,
        Streamed
    }

    public class NetNamedPipeBinding : Binding
    {
        public TransferMode TransferMode { get; set; } = TransferMode.Buffered;

        public TimeSpan ReceiveTimeout { get; set; } = TimeSpan.FromMinutes(10);

        public int MaxBufferSize { get; set; } = 65536;

        public long MaxReceivedMessageSize { get; set; } = 65536;

        public long MaxBufferPoolSize { get; set; } = 524288;
    }
}
