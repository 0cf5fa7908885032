/*
 * Progress report holding a message, an optional percent, and received and optional total byte
 * counts.
 */
namespace ClippingTool.Services;

public readonly record struct FfmpegProgress(
    string Message,
    double? Percent,
    long BytesReceived,
    long? TotalBytes);
