using System.Globalization;
using ClippingTool.Geometry;

namespace ClipFrog.Desktop.Services;

/// <summary>
/// Hooks for unattended runs, read from the environment; inert when unset.
/// <c>CLIPFROG_TRACE</c>: a file that gets one line per traced step.
/// <c>CLIPFROG_CAPTURE_DELAY_MS</c>: wait before freezing the screen.
/// <c>CLIPFROG_SELECTION</c>: "x,y,width,height" in DIPs, selected by the capture window itself.
/// <c>CLIPFROG_ANNOTATE_ACTION</c>: "copy" or "save" once the frame is set.
/// <c>CLIPFROG_EXPORT_ACTION</c>: "quicksave" once the clip is encoded.
/// </summary>
public static class TestHooks
{
    private static readonly object Gate = new();

    public static int CaptureDelayMs =>
        int.TryParse(Environment.GetEnvironmentVariable("CLIPFROG_CAPTURE_DELAY_MS"), out var ms) ? Math.Max(0, ms) : 0;

    public static DipRect? Selection
    {
        get
        {
            var parts = (Environment.GetEnvironmentVariable("CLIPFROG_SELECTION") ?? "").Split(',');
            var values = new double[4];
            if (parts.Length != 4)
            {
                return null;
            }

            for (var i = 0; i < 4; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return null;
                }
            }

            return new DipRect(values[0], values[1], values[2], values[3]);
        }
    }

    public static string? AnnotateAction => Variable("CLIPFROG_ANNOTATE_ACTION");

    public static string? ExportAction => Variable("CLIPFROG_EXPORT_ACTION");

    public static void Trace(string message)
    {
        var path = Variable("CLIPFROG_TRACE");
        if (path is null)
        {
            return;
        }

        lock (Gate)
        {
            try
            {
                File.AppendAllText(path, message + "\n");
            }
            catch (IOException)
            {
                // Tracing never stops the app.
            }
        }
    }

    private static string? Variable(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
}
