using System;
using System.Threading;
using DentalShareService.Properties;
using DentalShareServiceInterface.Events;
using DentalShareUtils;

namespace DentalShareService
{
    /// <summary>
    /// While an upload runs, sends its progress through the message port
    /// Settings.ProgressUpdatesPerSecond times a second.
    /// </summary>
    internal class UploadProgressMonitor : IDisposable
    {
        private readonly Timer _timer;

        public UploadProgressMonitor(UploadProgress progress)
        {
            TimeSpan period = TimeSpan.FromSeconds(1.0 / Math.Max(Settings.Default.ProgressUpdatesPerSecond, 0.01));
            _timer = new Timer(state => MessagePort.Send(progress), null, period, period);
        }

        public void Close()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
