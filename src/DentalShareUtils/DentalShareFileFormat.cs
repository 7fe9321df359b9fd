namespace DentalShareUtils
{
    /// <summary>
    /// Packaging format of an upload file. The numeric value is the format byte that
    /// <see cref="SolverenCryptUtil.Encode"/> writes at the start of the packaged file.
    /// </summary>
    public enum DentalShareFileFormat
    {
        /// <summary>No compression: the source is encrypted as it is.</summary>
        SkipCompression = 0,

        /// <summary>BZip2 with 300k blocks.</summary>
        BZip2_1M = 1,

        /// <summary>BZip2 with 500k blocks.</summary>
        BZip2_2M = 2,

        /// <summary>BZip2 with 700k blocks.</summary>
        BZip2_4M = 3,

        /// <summary>BZip2 with 900k blocks (the largest BZip2 allows).</summary>
        BZip2_8M = 4
    }
}
