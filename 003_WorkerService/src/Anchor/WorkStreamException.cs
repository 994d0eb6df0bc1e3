namespace WorkerService.Anchor;

/// <summary>
/// The service's own producer-facing error, carrying a machine-readable
/// <see cref="Reason"/> alongside the message.
/// </summary>
public sealed class WorkStreamException : Exception
{
	/// <summary>
	/// Reason is meant for machine checks; the message carries the human-readable detail.
	/// </summary>
	public WorkStreamException(string reason, string message) : base(message)
	{
		Reason = reason;
	}

	public string Reason { get; }
}
