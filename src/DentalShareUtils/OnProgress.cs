namespace DentalShareUtils
{
    /// <summary>
    /// Progress callback of a stream transformation: bytes read from the source and
    /// bytes written to the destination so far.
    /// </summary>
    public delegate void OnProgress(long bytesRead, long bytesWritten);
}
