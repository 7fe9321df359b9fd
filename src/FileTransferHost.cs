/*
 * Runs the FileTransfer service as a CoreWCF endpoint over a local named pipe inside a generic
 * .NET host, and lets callers start and stop that host. StartService builds the host through
 * CreateWebHostBuilder, which registers Startup. Startup adds the service model and binds
 * FileTransfer to the IFileTransfer contract at the relative address Transfer under the pipe base
 * address. The one host lives in _WebHost, and StartService and StopService change it only while
 * holding _lock, so a start and a stop never overlap.
 */
using DentalShareService.Properties;
using log4net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using CoreWCF;
using CoreWCF.Configuration;
using CoreWCF.Channels;
using DentalShareServiceInterface;
using System.Reflection;
using System;
using System.Threading;
using System.Runtime.Versioning;

namespace DentalShareService
{
    [SupportedOSPlatform("windows")]
    public static class FileTransferHost
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType!);
        private static readonly Settings cfg = Settings.Default;
        /// <summary>
        /// Guards _WebHost. A C# lock is reentrant, so StopService can take it again when it is
        /// called from the failure path of StartService on the same thread.
        /// </summary>
        private static object _lock = new object();

        private static IHost? _WebHost = null;

        internal class Startup 
        {
            public void ConfigureServices(IServiceCollection services)
            {
                services.AddServiceModelServices();
            }

            public void Configure(IApplicationBuilder app)
            {
                app.UseServiceModel(builder =>
                {
                    builder.AddService<FileTransfer>();
                    // Buffered mode holds each whole message in memory, so messages above 4194304
                    // bytes are rejected. TimeSpan.MaxValue keeps the receive timeout from
                    // expiring.
                    builder.AddServiceEndpoint<FileTransfer, IFileTransfer>(new NetNamedPipeBinding
                    {
                        TransferMode = TransferMode.Buffered,
                        ReceiveTimeout = TimeSpan.MaxValue,
                        MaxBufferSize = 4194304, // 4 Mbyte
                        MaxReceivedMessageSize = 4194304, // 4 Mbyte
                        MaxBufferPoolSize = 2 * 4194304 // 8 Mbyte
                    }, "Transfer");
                });
            }
        }

        public static void StartService()
        {
            lock (_lock)
            {
                if (_WebHost != null) return; // already running
                try
                {
                    string basePath = (cfg.ServiceID ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(basePath))
                    {
                        basePath = "FileTransfer";
                    }
                    // Port 0 lets the operating system pick any free port, so the HTTP listener
                    // needs no fixed port.
                    var dummyURLs = new[] { "http://127.0.0.1:0" }; // so that existing code in CreateWebHostBuilder can remain unchanged

                    var builder = CreateWebHostBuilder<Startup>(basePath, dummyURLs);
                    var webHost = builder.Build();
                    // Set before Start, so a failed start is stopped below and left null for a retry.
                    _WebHost = webHost;
                    webHost.Start();
                }
                catch (Exception)
                {
                    // StopService disposes whatever host was built and resets _WebHost to null
                    // before the exception goes back to the caller.
                    StopService();
                    throw;
                }
            }
        }

        private static IHostBuilder CreateWebHostBuilder<TStartup>(string basePath, string[] dummyURLs) where TStartup : class
        {
            return Host.CreateDefaultBuilder().ConfigureWebHostDefaults(webHostBuilder =>
            {
                webHostBuilder.UseUrls(dummyURLs)
                    .UseNetNamedPipe(options =>
                    {
                        options.Listen(new Uri("net.pipe://localhost/" + basePath + "/"));
                    })
                    .UseStartup<TStartup>();
            });
        }

        public static void StopService()
        {
            lock (_lock)
            {
                if (_WebHost == null) return; // already stopped

                try
                {
                    using (var source = new CancellationTokenSource())
                    {
                        // Cancelling this token makes WaitForShutdownAsync request application
                        // stop and then stop the host, so shutdown begins after about 100 ms.
                        source.CancelAfter(100); // wait 100ms for the token source to cancel

                        // Wait 10sec for the graceful shutdown to finish
                        bool success = _WebHost.WaitForShutdownAsync(source.Token).Wait(10000);
                        // success is false when the shutdown task did not finish within the 10
                        // second wait. The host is still disposed in the finally block.
                        log.Debug("Service " + (success ? "succesfully" : "not") + " stopped");
                    }
                }
                catch (AggregateException ex)
                {
                    // Wait wraps failures of the shutdown task in an AggregateException, so each
                    // inner exception is logged as well as the wrapper.
                    log.Error(ex.Message, ex);
                    foreach (var inner in ex.InnerExceptions)
                    {
                        log.Error(inner.Message, inner);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message, ex);
                }
                finally
                {
                    // Disposed and cleared even on timeout or error, so its listeners and services
                    // are released and StartService can build a new host afterwards.
                    _WebHost.Dispose();
                    _WebHost = null;
                    log.Info($"StopService finished");
                }
            }
        }
    }
}
