// Stand-in for CoreWCF (not served here): thrown when a host starts on a pipe address that another
// live listener owns. The served System.ServiceModel packages lack this server-side type, so it is
// declared here in their namespace.
namespace System.ServiceModel
{
    public class AddressAlreadyInUseException : CommunicationException
    {
        public AddressAlreadyInUseException(string message)
            : base(message)
        {
        }
    }
}
