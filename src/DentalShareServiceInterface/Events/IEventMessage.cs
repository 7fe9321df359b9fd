namespace DentalShareServiceInterface.Events
{
    /// <summary>
    /// An event the service sends to its listeners through the message port.
    /// </summary>
    public interface IEventMessage
    {
    }
}
