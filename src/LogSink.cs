/*
 * The callback through which flashing reports what it is doing, one line at a time, so that an
 * updater can show it in its window and a console program can pass Console.WriteLine.
 */
namespace FanGuardianUpdater.Core;

/// <summary>Receives one log line for the user.</summary>
public delegate void LogSink(string message);
