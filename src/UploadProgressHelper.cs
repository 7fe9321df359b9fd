namespace DentalShareService
{
    /// <summary>
    /// Takes the packing progress of a job, and ends the packing once the job is stopped.
    /// </summary>
    internal class UploadProgressHelper
    {
        private readonly UploadJobData _job;

        public UploadProgressHelper(UploadJobData job)
        {
            _job = job;
        }

        public void UpdateCompressProgress(long bytesRead, long bytesWritten)
        {
            if (_job.IsStopped)
                throw new UploadJobStoppedException("Job " + _job.JobKey + " is " + _job.JobStatus);
            _job.Progress.UpdateCompress(bytesRead, bytesWritten);
        }
    }
}
