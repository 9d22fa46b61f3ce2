/*
 * The error of a failed flash. Its message is written for the user: what went wrong and what to do
 * about it. A port or protocol error underneath is kept as the inner exception.
 */
namespace FanGuardianUpdater.Core;

/// <summary>A flash failed; the message tells the user why and what to try.</summary>
public sealed class FlashException : Exception
{
    public FlashException(string message) : base(message) { }

    public FlashException(string message, Exception inner) : base(message, inner) { }
}
