// Stand-in for CoreWCF (not served here): the hosting extensions. UseServiceModel starts a pipe
// listener per endpoint and base address while the host starts; they stop with the host.
using System;
using System.Collections.Generic;
using CoreWCF.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CoreWCF.Configuration
{
    public static class ServiceModelExtensions
    {
        public static IServiceCollection AddServiceModelServices(this IServiceCollection services)
        {
            // Registers only the holder of the running pipe listeners, whereas CoreWCF's
            // AddServiceModelServices registers its whole service model infrastructure.
            services.AddSingleton<ServiceModelListeners>();
            return services;
        }

        public static IWebHostBuilder UseNetNamedPipe(this IWebHostBuilder builder, Action<NetNamedPipeOptions> configure)
        {
            var options = new NetNamedPipeOptions();
            configure(options);
            // Only stores the configured options as a singleton; CoreWCF's UseNetNamedPipe also
            // registers its named-pipe transport services here.
            return builder.ConfigureServices(services => services.AddSingleton(options));
        }

        public static IApplicationBuilder UseServiceModel(this IApplicationBuilder app, Action<IServiceBuilder> configure)
        {
            IServiceProvider services = app.ApplicationServices;
            ServiceModelListeners listeners = services.GetService<ServiceModelListeners>()
                ?? throw new InvalidOperationException("Call AddServiceModelServices() in ConfigureServices first.");
            NetNamedPipeOptions options = services.GetService<NetNamedPipeOptions>() ?? new NetNamedPipeOptions();

            var builder = new ServiceBuilder();
            configure(builder);

            services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(listeners.Dispose);
            try
            {
                foreach (ServiceBuilder.Endpoint endpoint in builder.Endpoints)
                {
                    foreach (Uri address in ResolveAddresses(endpoint.Address, options.BaseAddresses))
                    {
                        var listener = new PipeListener(address, endpoint.ServiceType, endpoint.ContractType, endpoint.Binding, services);
                        listener.Start();
                        listeners.Add(listener);
                    }
                }
            }
            catch (Exception)
            {
                listeners.Dispose();
                throw;
            }
            return app;
        }

        private static IEnumerable<Uri> ResolveAddresses(string address, List<Uri> baseAddresses)
        {
            if (Uri.TryCreate(address, UriKind.Absolute, out Uri absolute) && absolute.Scheme == "net.pipe")
            {
                return new[] { absolute };
            }
            if (baseAddresses.Count == 0)
            {
                throw new InvalidOperationException("The relative endpoint address '" + address
                    + "' needs a base address: call UseNetNamedPipe(options => options.Listen(...)).");
            }
            var addresses = new List<Uri>();
            foreach (Uri baseAddress in baseAddresses)
            {
                addresses.Add(new Uri(baseAddress, address));
            }
            return addresses;
        }
    }

    // The running pipe listeners of one host; stopped when the host stops or its services are disposed.
    internal sealed class ServiceModelListeners : IDisposable
    {
        private readonly List<PipeListener> _listeners = new List<PipeListener>();

        public void Add(PipeListener listener)
        {
            lock (_listeners)
            {
                _listeners.Add(listener);
            }
        }

        public void Dispose()
        {
            PipeListener[] listeners;
            lock (_listeners)
            {
                listeners = _listeners.ToArray();
                _listeners.Clear();
            }
            foreach (PipeListener listener in listeners)
            {
                listener.Dispose();
            }
        }
    }
}
