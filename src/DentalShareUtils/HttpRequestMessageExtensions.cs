using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DentalShareUtils
{
    /// <summary>
    /// Per-request timeout for the shared <see cref="HttpClient"/>, applied by <see cref="TimeoutHandler"/>.
    /// </summary>
    public static class HttpRequestMessageExtensions
    {
        private static readonly HttpRequestOptionsKey<TimeSpan> TimeoutKey = new HttpRequestOptionsKey<TimeSpan>("DentalShare.RequestTimeout");

        /// <summary>Time the whole request, the response body included, may take.</summary>
        public static void SetTimeout(this HttpRequestMessage request, TimeSpan timeout)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            request.Options.Set(TimeoutKey, timeout);
        }

        /// <summary>The timeout set by <see cref="SetTimeout"/>, or null if none was set.</summary>
        public static TimeSpan? GetTimeout(this HttpRequestMessage request)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            TimeSpan timeout;
            if (request.Options.TryGetValue(TimeoutKey, out timeout))
                return timeout;
            return null;
        }
    }

    /// <summary>
    /// Applies the timeout of <see cref="HttpRequestMessageExtensions.SetTimeout"/> (or
    /// <see cref="DefaultTimeout"/>) to each request of an <see cref="HttpClient"/> whose own
    /// Timeout is infinite. The response body is read within that time. An elapsed timeout
    /// surfaces as <see cref="TimeoutException"/>; the caller's own cancellation stays an
    /// <see cref="OperationCanceledException"/>.
    /// </summary>
    public class TimeoutHandler : DelegatingHandler
    {
        /// <summary>Timeout of a request without one of its own (as HttpClient's default).</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);

        public TimeoutHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            TimeSpan timeout = request.GetTimeout() ?? DefaultTimeout;
            if (timeout == Timeout.InfiniteTimeSpan)
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(timeout);
                try
                {
                    HttpResponseMessage response = await base.SendAsync(request, cts.Token).ConfigureAwait(false);
                    try
                    {
                        await response.Content.LoadIntoBufferAsync(cts.Token).ConfigureAwait(false);
                    }
                    catch
                    {
                        response.Dispose();
                        throw;
                    }
                    return response;
                }
                catch (Exception e) when (IsTimeout(e, cts, cancellationToken))
                {
                    throw CreateTimeoutException(request, timeout);
                }
            }
        }

        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            TimeSpan timeout = request.GetTimeout() ?? DefaultTimeout;
            if (timeout == Timeout.InfiniteTimeSpan)
                return base.Send(request, cancellationToken);

            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(timeout);
                try
                {
                    HttpResponseMessage response = base.Send(request, cts.Token);
                    try
                    {
                        response.Content.LoadIntoBufferAsync(cts.Token).GetAwaiter().GetResult();
                    }
                    catch
                    {
                        response.Dispose();
                        throw;
                    }
                    return response;
                }
                catch (Exception e) when (IsTimeout(e, cts, cancellationToken))
                {
                    throw CreateTimeoutException(request, timeout);
                }
            }
        }

        /// <summary>The request failed because our timer fired, not because the caller canceled.</summary>
        private static bool IsTimeout(Exception e, CancellationTokenSource cts, CancellationToken callerToken)
        {
            return cts.IsCancellationRequested && !callerToken.IsCancellationRequested
                && (e is OperationCanceledException || e is HttpRequestException || e is System.IO.IOException);
        }

        private static TimeoutException CreateTimeoutException(HttpRequestMessage request, TimeSpan timeout)
        {
            // no inner exception: callers look at the innermost exception to find the timeout
            return new TimeoutException("The request to " + request.RequestUri + " timed out after " + timeout.TotalSeconds + " seconds.");
        }
    }
}
