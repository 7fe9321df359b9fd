using System;

namespace DentalShareService
{
    /// <summary>
    /// Ends the packing of a job that was stopped meanwhile.
    /// </summary>
    internal class UploadJobStoppedException : Exception
    {
        public UploadJobStoppedException(String message) : base(message)
        {
        }
    }
}
