namespace DentalShareCommunication.DentalShareWS
{
    /// <summary>
    /// Upload grant of the old V1.0 web service, kept to read V1.0 cancel files back.
    /// Plain public fields: the files are read back field by field.
    /// </summary>
    public class uploadGrant
    {
        public string id;
        public string[] mirrors;
    }
}
