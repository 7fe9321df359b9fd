/*
 * Return codes read from the rc or returnCode field of an upload reply. Their numbers are fixed
 * explicitly so numeric server values map directly, and 0 is the fallback for text that fails to
 * parse.
 */
namespace DentalShareService
{
    internal enum UploadReturnCode
    {
        Undefined = 0,
        
        Success = 1,

        UnexpectedErrorDidNotFinish = 2,
        UnexpectedErrorCatchAll = 3,

        ClientSentNoMultiPart = 4,
        ClientSentInvalidMultiPart = 5,       
        ClientSentNoResumePosition = 6,       
        ClientSentWrongResumePosition = 7,
        ClientSentTooSlow = 8,
       
        ClientSentInvalidFileId = 9,
        ClientSentUnparsableField = 10,
        ClientSentInvalidField = 11,
        
        ServerFoundInvalidMetaData = 12,
        ServerFoundDataFileLocked = 13,
        
        ServerHadIoProblem = 14
    }
}
