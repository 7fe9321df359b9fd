// Stand-in for CoreWCF (not served here): what the pipe's client and server share: the mapping
// from a net.pipe URI to a pipe name, length-prefixed frames and DataContractSerializer payloads.
//
// Request frame:  operation name, argument count, then per argument a presence flag and its XML.
// Reply frame:    kind byte; Result: presence flag and XML of the return value;
//                 Fault: reason, detail flag, detail type's assembly-qualified name, detail XML.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace CoreWCF.Channels
{
    internal static class PipeProtocol
    {
        public const byte ResultKind = 0;
        public const byte FaultKind = 1;

        // net.pipe://localhost/FileTransfer/Transfer -> "FileTransfer.Transfer" (no '/' allowed on Linux).
        public static string GetPipeName(Uri address)
        {
            if (address == null || !address.IsAbsoluteUri || address.Scheme != "net.pipe")
            {
                throw new ArgumentException("A net.pipe:// address is required: " + address, nameof(address));
            }
            string[] segments = address.AbsolutePath
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString)
                .ToArray();
            if (segments.Length == 0)
            {
                throw new ArgumentException("The address has no path: " + address, nameof(address));
            }
            return string.Join(".", segments);
        }

        // Where .NET keeps the Unix domain socket of a named pipe on Linux and macOS.
        public static string GetSocketPath(string pipeName)
        {
            return Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        }

        // True when a server process answers on the pipe now; a stale socket file does not answer.
        public static bool IsListening(string pipeName)
        {
            if (!OperatingSystem.IsWindows() && !File.Exists(GetSocketPath(pipeName)))
            {
                return false;
            }
            using (var probe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                try
                {
                    probe.Connect(0);
                    return true;
                }
                catch (TimeoutException)
                {
                    return false;
                }
                catch (IOException)
                {
                    return false;
                }
            }
        }

        public static void WriteFrame(Stream stream, byte[] body)
        {
            var frame = new byte[4 + body.Length];
            BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), body.Length);
            Buffer.BlockCopy(body, 0, frame, 4, body.Length);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        // Null when the peer closed the pipe before a frame began. A frame above maxSize is read
        // past (so the peer can take a reply) and then refused with QuotaExceededException.
        public static byte[] ReadFrame(Stream stream, long maxSize)
        {
            var header = new byte[4];
            int got = ReadFully(stream, header, header.Length);
            if (got == 0)
            {
                return null;
            }
            int length = BitConverter.ToInt32(header, 0);
            if (got < 4 || length < 0)
            {
                throw new InvalidDataException("The pipe carried a broken message header.");
            }
            if (length > maxSize)
            {
                var skip = new byte[65536];
                for (int left = length; left > 0; left -= skip.Length)
                {
                    ReadFully(stream, skip, Math.Min(left, skip.Length));
                }
                throw new System.ServiceModel.QuotaExceededException(
                    "The maximum message size quota for incoming messages (" + maxSize + ") has been exceeded.");
            }
            var body = new byte[length];
            if (ReadFully(stream, body, length) < length)
            {
                throw new EndOfStreamException("The pipe was closed inside a message.");
            }
            return body;
        }

        private static int ReadFully(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int n = stream.Read(buffer, total, count - total);
                if (n == 0)
                {
                    break;
                }
                total += n;
            }
            return total;
        }

        public static byte[] CreateFault(string reason)
        {
            var fault = new MemoryStream();
            using (BinaryWriter writer = CreateWriter(fault))
            {
                writer.Write(FaultKind);
                writer.Write(reason);
                writer.Write(false);
            }
            return fault.ToArray();
        }

        public static BinaryWriter CreateWriter(MemoryStream buffer)
        {
            return new BinaryWriter(buffer, Encoding.UTF8, true);
        }

        public static BinaryReader CreateReader(byte[] body)
        {
            return new BinaryReader(new MemoryStream(body), Encoding.UTF8);
        }

        // A presence flag, then the value's XML as written by DataContractSerializer for the declared type.
        public static void WriteValue(BinaryWriter writer, Type declaredType, object value)
        {
            writer.Write(value != null);
            if (value == null)
            {
                return;
            }
            using (var xml = new MemoryStream())
            {
                CreateSerializer(declaredType).WriteObject(xml, value);
                byte[] bytes = xml.ToArray();
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
        }

        public static object ReadValue(BinaryReader reader, Type declaredType)
        {
            if (!reader.ReadBoolean())
            {
                return null;
            }
            byte[] bytes = reader.ReadBytes(reader.ReadInt32());
            using (var xml = new MemoryStream(bytes))
            {
                return CreateSerializer(declaredType).ReadObject(xml);
            }
        }

        private static DataContractSerializer CreateSerializer(Type declaredType)
        {
            return new DataContractSerializer(Nullable.GetUnderlyingType(declaredType) ?? declaredType);
        }
    }
}
