namespace FileSyncClient.Services.Nearby;

/// <summary>The other side did not take the files (declined, blocked, or let the prompt run out).</summary>
public sealed class NearbyDeclinedException() : Exception("The other device did not accept the files.");

/// <summary>The send could not be done; the message says why, fit to show.</summary>
public sealed class NearbyFailedException(string message, Exception? inner = null) : Exception(message, inner);
