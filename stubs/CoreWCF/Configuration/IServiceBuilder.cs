// Stand-in for CoreWCF (not served here): collects the services and endpoints that UseServiceModel
// then listens for.
using System;
using System.Collections.Generic;
using CoreWCF.Channels;

namespace CoreWCF.Configuration
{
    public interface IServiceBuilder
    {
        IServiceBuilder AddService<TService>() where TService : class;

        IServiceBuilder AddServiceEndpoint<TService, TContract>(Binding binding, string address) where TService : class;
    }

    internal sealed class ServiceBuilder : IServiceBuilder
    {
        internal sealed class Endpoint
        {
            public Type ServiceType;
            public Type ContractType;
            public NetNamedPipeBinding Binding;
            public string Address;
        }

        private readonly HashSet<Type> _services = new HashSet<Type>();

        internal List<Endpoint> Endpoints { get; } = new List<Endpoint>();

        public IServiceBuilder AddService<TService>() where TService : class
        {
            _services.Add(typeof(TService));
            return this;
        }

        public IServiceBuilder AddServiceEndpoint<TService, TContract>(Binding binding, string address) where TService : class
        {
            if (!_services.Contains(typeof(TService)))
            {
                throw new InvalidOperationException("Call AddService<" + typeof(TService).Name + ">() before adding its endpoint.");
            }
            if (!typeof(TContract).IsInterface || !typeof(TContract).IsAssignableFrom(typeof(TService)))
            {
                throw new ArgumentException(typeof(TService).Name + " must implement the contract interface " + typeof(TContract).Name + ".");
            }
            // Only NetNamedPipeBinding is accepted in this stub; CoreWCF's AddServiceEndpoint also
            // takes its other bindings, such as BasicHttpBinding and NetTcpBinding.
            if (!(binding is NetNamedPipeBinding pipeBinding))
            {
                throw new ArgumentException("Only NetNamedPipeBinding is supported.", nameof(binding));
            }
            Endpoints.Add(new Endpoint
            {
                ServiceType = typeof(TService),
                ContractType = typeof(TContract),
                Binding = pipeBinding,
                Address = address
            });
            return this;
        }
    }
}
