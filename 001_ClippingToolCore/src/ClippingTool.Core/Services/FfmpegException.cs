namespace ClippingTool.Services;

/// <summary>FFmpeg ended with an error; the message carries the tail of its error output.</summary>
public sealed class FfmpegException(string message) : Exception(message);
