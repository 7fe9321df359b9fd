// Stand-in for CoreWCF (not served here): the named-pipe server of one endpoint. It accepts
// connections until stopped, and on a thread per connection reads one request, calls the
// contract operation on a new service instance and writes back the result or the fault.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace CoreWCF.Channels
{
    internal sealed class PipeListener : IDisposable
    {
        private const string InternalErrorReason = "The server was unable to process the request due to an internal error.";

        private readonly Uri _address;
        private readonly string _pipeName;
        private readonly Type _serviceType;
        private readonly Type _contractType;
        private readonly long _maxReceivedMessageSize;
        private readonly IServiceProvider _services;
        private readonly HashSet<NamedPipeServerStream> _streams = new HashSet<NamedPipeServerStream>();
        private readonly object _lock = new object();
        private bool _stopped;

        public PipeListener(Uri address, Type serviceType, Type contractType, NetNamedPipeBinding binding, IServiceProvider services)
        {
            _address = address;
            _pipeName = PipeProtocol.GetPipeName(address);
            _serviceType = serviceType;
            _contractType = contractType;
            _maxReceivedMessageSize = binding.MaxReceivedMessageSize;
            _services = services;
        }

        public void Start()
        {
            // .NET on Linux replaces an existing socket file even when a live server owns it, so a
            // live owner is detected by connecting; a stale file of a killed process is just replaced.
            if (PipeProtocol.IsListening(_pipeName))
            {
                throw new System.ServiceModel.AddressAlreadyInUseException(
                    "There is already a listener on the named pipe endpoint " + _address + " (pipe " + _pipeName + ").");
            }
            NamedPipeServerStream first = CreateServerStream();
            new Thread(() => AcceptLoop(first)) { IsBackground = true, Name = "pipe accept " + _pipeName }.Start();
        }

        // Closes the listening pipe (its socket file goes) and every open connection.
        public void Dispose()
        {
            NamedPipeServerStream[] streams;
            lock (_lock)
            {
                if (_stopped)
                {
                    return;
                }
                _stopped = true;
                streams = _streams.ToArray();
                _streams.Clear();
            }
            foreach (NamedPipeServerStream stream in streams)
            {
                stream.Dispose();
            }
        }

        private NamedPipeServerStream CreateServerStream()
        {
            var stream = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None);
            if (!Track(stream))
            {
                stream.Dispose();
                throw new ObjectDisposedException(nameof(PipeListener));
            }
            return stream;
        }

        // Runs on its own thread; Dispose ends the wait by closing the listening stream. (On Linux
        // .NET completes the accept through the thread pool, so a starved pool delays new calls.)
        private void AcceptLoop(NamedPipeServerStream listening)
        {
            try
            {
                while (true)
                {
                    listening.WaitForConnection();
                    NamedPipeServerStream connected = listening;
                    // The next instance exists before this one is handed on, so the name never lapses.
                    listening = CreateServerStream();
                    // Operations block (as the service's do), so each call gets its own thread too.
                    new Thread(() => Serve(connected)) { IsBackground = true, Name = "pipe call " + _pipeName }.Start();
                }
            }
            catch (Exception)
            {
                // Stopped (the stream was closed); any other failure also ends listening.
                Untrack(listening);
                listening.Dispose();
            }
        }

        private void Serve(NamedPipeServerStream stream)
        {
            try
            {
                byte[] reply;
                try
                {
                    byte[] request = PipeProtocol.ReadFrame(stream, _maxReceivedMessageSize);
                    reply = request == null ? null : Dispatch(request);
                }
                catch (System.ServiceModel.QuotaExceededException ex)
                {
                    reply = PipeProtocol.CreateFault(ex.Message);
                }
                if (reply != null)
                {
                    PipeProtocol.WriteFrame(stream, reply);
                    if (OperatingSystem.IsWindows())
                    {
                        stream.WaitForPipeDrain();
                    }
                }
            }
            catch (Exception)
            {
                // A broken request or a closed pipe ends the connection; the client sees it as such.
            }
            finally
            {
                Untrack(stream);
                stream.Dispose();
            }
        }

        private byte[] Dispatch(byte[] request)
        {
            var reply = new MemoryStream();
            using (BinaryWriter writer = PipeProtocol.CreateWriter(reply))
            {
                try
                {
                    object result;
                    MethodInfo operation = Invoke(request, out result);
                    writer.Write(PipeProtocol.ResultKind);
                    PipeProtocol.WriteValue(writer, operation.ReturnType, operation.ReturnType == typeof(void) ? null : result);
                }
                catch (Exception ex)
                {
                    reply.SetLength(0);
                    try
                    {
                        WriteFault(writer, ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex);
                    }
                    catch (Exception)
                    {
                        // The detail could not be serialized: fall back to the generic fault.
                        reply.SetLength(0);
                        WriteFault(writer, new InvalidOperationException());
                    }
                }
            }
            return reply.ToArray();
        }

        private MethodInfo Invoke(byte[] request, out object result)
        {
            MethodInfo operation;
            object[] args;
            using (BinaryReader reader = PipeProtocol.CreateReader(request))
            {
                string name = reader.ReadString();
                int count = reader.ReadInt32();
                operation = FindOperation(name, count);
                ParameterInfo[] parameters = operation.GetParameters();
                args = new object[count];
                for (int i = 0; i < count; i++)
                {
                    args[i] = PipeProtocol.ReadValue(reader, parameters[i].ParameterType);
                }
            }
            using (IServiceScope scope = _services.CreateScope())
            {
                object service = scope.ServiceProvider.GetService(_serviceType);
                bool created = service == null;
                if (created)
                {
                    service = Activator.CreateInstance(_serviceType);
                }
                try
                {
                    result = operation.Invoke(service, args);
                }
                finally
                {
                    if (created && service is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }
            }
            return operation;
        }

        private MethodInfo FindOperation(string name, int parameterCount)
        {
            MethodInfo operation = new[] { _contractType }.Concat(_contractType.GetInterfaces())
                .SelectMany(t => t.GetMethods())
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameterCount);
            if (operation == null)
            {
                throw new FaultException("The operation '" + name + "' with " + parameterCount
                    + " argument(s) is not part of the contract " + _contractType.Name + ".");
            }
            return operation;
        }

        private static void WriteFault(BinaryWriter writer, Exception ex)
        {
            if (!(ex is FaultException))
            {
                writer.Write(PipeProtocol.CreateFault(InternalErrorReason));
                return;
            }
            writer.Write(PipeProtocol.FaultKind);
            writer.Write(ex.Message ?? "");
            Type faultType = ex.GetType();
            while (faultType != null && !(faultType.IsGenericType && faultType.GetGenericTypeDefinition() == typeof(FaultException<>)))
            {
                faultType = faultType.BaseType;
            }
            writer.Write(faultType != null);
            if (faultType != null)
            {
                Type detailType = faultType.GetGenericArguments()[0];
                writer.Write(detailType.AssemblyQualifiedName);
                PipeProtocol.WriteValue(writer, detailType, faultType.GetProperty("Detail").GetValue(ex));
            }
        }

        private bool Track(NamedPipeServerStream stream)
        {
            lock (_lock)
            {
                return !_stopped && _streams.Add(stream);
            }
        }

        private void Untrack(NamedPipeServerStream stream)
        {
            lock (_lock)
            {
                _streams.Remove(stream);
            }
        }
    }
}
