// Stand-in for CoreWCF (not served here): the client side of the pipe. CreateChannel returns a
// proxy of the contract; each call connects, sends the request and returns the result, or throws
// the System.ServiceModel exception a client of the real service would see.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.ServiceModel;

namespace CoreWCF.Channels
{
    public static class PipeChannelFactory
    {
        public static TContract CreateChannel<TContract>(Uri endpointAddress) where TContract : class
        {
            if (!typeof(TContract).IsInterface)
            {
                throw new ArgumentException(typeof(TContract).Name + " is not an interface.");
            }
            // The proxy implements only TContract. A System.ServiceModel channel factory's channel
            // also implements IClientChannel, but a cast of this proxy to that or to
            // ICommunicationObject fails.
            TContract channel = DispatchProxy.Create<TContract, PipeClientProxy>();
            var proxy = (PipeClientProxy)(object)channel;
            proxy.Address = endpointAddress;
            proxy.PipeName = PipeProtocol.GetPipeName(endpointAddress);
            return channel;
        }
    }

    public class PipeClientProxy : DispatchProxy
    {
        private const int ConnectTimeoutMilliseconds = 5000;

        internal Uri Address;
        internal string PipeName;

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            args = args ?? new object[0];
            ParameterInfo[] parameters = targetMethod.GetParameters();
            var request = new MemoryStream();
            using (BinaryWriter writer = PipeProtocol.CreateWriter(request))
            {
                writer.Write(targetMethod.Name);
                writer.Write(args.Length);
                for (int i = 0; i < args.Length; i++)
                {
                    PipeProtocol.WriteValue(writer, parameters[i].ParameterType, args[i]);
                }
            }

            byte[] reply;
            using (NamedPipeClientStream pipe = Connect())
            {
                try
                {
                    PipeProtocol.WriteFrame(pipe, request.ToArray());
                    reply = PipeProtocol.ReadFrame(pipe, int.MaxValue);
                }
                catch (IOException ex)
                {
                    throw new CommunicationException("The pipe connection to " + Address + " was broken: " + ex.Message, ex);
                }
                if (reply == null)
                {
                    throw new CommunicationException("The pipe connection to " + Address + " was closed before a reply was received.");
                }
            }

            using (BinaryReader reader = PipeProtocol.CreateReader(reply))
            {
                if (reader.ReadByte() == PipeProtocol.ResultKind)
                {
                    return targetMethod.ReturnType == typeof(void) ? null : PipeProtocol.ReadValue(reader, targetMethod.ReturnType);
                }
                string reason = reader.ReadString();
                if (!reader.ReadBoolean())
                {
                    throw new System.ServiceModel.FaultException(reason);
                }
                string detailTypeName = reader.ReadString();
                Type detailType = ResolveType(detailTypeName);
                if (detailType == null)
                {
                    throw new System.ServiceModel.FaultException(reason + " (fault detail of unknown type " + detailTypeName + ")");
                }
                object detail = PipeProtocol.ReadValue(reader, detailType);
                Type faultType = typeof(System.ServiceModel.FaultException<>).MakeGenericType(detailType);
                throw (Exception)Activator.CreateInstance(faultType, detail, new FaultReason(reason));
            }
        }

        private NamedPipeClientStream Connect()
        {
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            try
            {
                // On Linux a missing socket file means nobody listens: fail at once instead of waiting.
                if (!OperatingSystem.IsWindows() && !File.Exists(PipeProtocol.GetSocketPath(PipeName)))
                {
                    throw new TimeoutException();
                }
                pipe.Connect(ConnectTimeoutMilliseconds);
                return pipe;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
                pipe.Dispose();
                throw new EndpointNotFoundException("Cannot connect to " + Address + ": no service is listening on that address", ex);
            }
        }

        private static Type ResolveType(string assemblyQualifiedName)
        {
            Type type = Type.GetType(assemblyQualifiedName, false);
            if (type != null)
            {
                return type;
            }
            // The same type in another build of its assembly: match by full name.
            string fullName = assemblyQualifiedName.Split(", ")[0];
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(fullName, false))
                .FirstOrDefault(t => t != null);
        }
    }
}
