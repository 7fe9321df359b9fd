/*
 * Continue codes read from the cc field of an upload response; Undefined is the fallback when
 * parsing fails.
 */
namespace DentalShareService
{
    internal enum UploadContinueCode
    {
        Undefined = 0,
        Continue = 1,
        Wait = 2,
        Retry = 3,
        Stop = 4,
    }
}
