/*
 * Declares a receive-result record and an exception that carries an integer status alongside its
 * message.
 */
using System;
using TelriRio.Agent;

namespace FileSyncClient.Services;

public record DriveReceiveResult(ReceiveStatus Status, long Received, string Name = "");

public sealed class DriveException : Exception
{
    /// <summary>
    /// Status falls back to 400 when the caller passes only a message.
    /// </summary>
    public DriveException(string message, int status = 400) : base(message) => Status = status;
    public int Status { get; }
}
