/*
 * Defines the error raised when a desktop portal request fails, keeping the portal's numeric
 * response code, and a value type holding one stream's node id and optional geometry.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Tmds.DBus.Protocol;

namespace ClipFrog.Desktop.Services;

public sealed class PortalException : Exception
{
    public PortalException(string message, uint responseCode = 2)
        : base(message)
    {
        ResponseCode = responseCode;
    }

    public uint ResponseCode { get; }
    /// <summary>
    /// Only code 1 counts as cancelled; the default of 2, like every other code, is not.
    /// </summary>
    public bool Cancelled => ResponseCode == 1;
}

public readonly record struct PortalStream(
    uint NodeId,
    int X,
    int Y,
    int Width,
    int Height,
    bool HasPosition,
    bool HasSize);
