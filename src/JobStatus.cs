namespace DentalShareService
{
	/// <summary>
	/// Members take integer values in declaration order, so inserting or reordering them changes
	/// existing numeric values.
	/// </summary>
	enum JobStatus
	{
		Created,
		Queued,
		Started,
		Initialized,
		Packaged,
		Uploaded,
		Failed_Continue,
		Failed_Wait,
		Failed_Retry,
		Finalizing,
		Unknown,
		Stopped,
		Aborted,
		Blocked,
		Canceled,
		Finished,
		Undefined,
	}

	internal delegate void LogMessage(UploadJobData job, string msg);

	/// <summary>
	/// Event message delegate to notify users of this class about the service state.
	/// </summary>
	/// <param name="msg">see <see cref="EventMessage"/></param>
	public delegate void SendMessage(DentalShareServiceInterface.Events.IEventMessage msg);
}
