using System;
using System.Linq;
using System.Text;

namespace ClippingTool.Services;

/// <summary>
/// Desktop-entry rules for the autostart <c>Exec=</c> line and POSIX shell
/// quoting. Kept free of UI toolkits and process spawning so the edge rules
/// are unit-testable.
/// </summary>
public static class LinuxDesktopEntry
{
    /// <summary>Characters that force an argument to be quoted per the Desktop Entry Exec grammar (freedesktop.org).</summary>
    private const string ExecReserved = " \t\n\"'\\><~|&;$*?#()`";

    /// <summary>
    /// One argv string formatted as it appears inside <c>Exec=</c>.
    /// Plain tokens stay bare; anything with spaces or shell-sensitive bytes is
    /// wrapped in double quotes per the freedesktop Desktop Entry Encoding.
    /// </summary>
    public static string QuoteExecArg(string arg)
    {
        ArgumentNullException.ThrowIfNull(arg);
        // Percent signs are doubled first, in both the bare and quoted forms, so a literal '%' is
        // not read as a field code.
        string doubled = arg.Replace("%", "%%", StringComparison.Ordinal);
        // An empty argument falls through and is emitted as a quoted empty string.
        if (doubled.Length > 0 && doubled.IndexOfAny(ExecReserved.ToCharArray()) < 0)
            return doubled;

        var escaped = new StringBuilder("\"");
        foreach (char ch in doubled)
        {
            if (ch == '"' || ch == '$' || ch == '\\' || ch == '`')
                escaped.Append('\\');
            escaped.Append(ch);
        }

        escaped.Append('"');
        // Every backslash is doubled once more for the key-file value layer; e.g. '$' becomes \$
        // and is then stored as \\$. ExecProgram undoes this layer first.
        return escaped.ToString().Replace("\\", "\\\\", StringComparison.Ordinal);
    }

    /// <summary>POSIX shell token quoting for <c>sh -lc</c> payloads.</summary>
    public static string ShellQuote(string arg)
    {
        ArgumentNullException.ThrowIfNull(arg);
        // Only this allowlist stays bare; anything else, including an empty string, is
        // single-quoted.
        if (arg.Length > 0 && arg.All(c => char.IsLetterOrDigit(c)
            || c is '+' or '-' or '.' or '/' or ':' or '=' or '@' or '_'))
        {
            return arg;
        }

        // Each embedded quote closes the quoting, adds an escaped quote and reopens it: it's
        // becomes 'it'\''s'.
        return "'" + arg.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
    }

    /// <summary>
    /// First argv element of a stored <c>Exec=</c> value — the program path for
    /// stale checks — honouring the same quoting <see cref="QuoteExecArg"/> emits.
    /// </summary>
    public static string? ExecProgram(string? exec)
    {
        if (string.IsNullOrWhiteSpace(exec)) return null;
        string trimmed = exec.Trim()
            .Replace("\\\\", "\\", StringComparison.Ordinal); // GIO escapes backslashes once in the value
        // Unquoted values end the program at the first space or tab.
        if (trimmed[0] != '"')
        {
            int space = trimmed.IndexOfAny([' ', '\t']);
            string bare = space < 0 ? trimmed : trimmed[..space];
            return bare.Replace("%%", "%", StringComparison.Ordinal);
        }

        var program = new System.Text.StringBuilder();
        for (int i = 1; i < trimmed.Length; i++)
        {
            char ch = trimmed[i];
            // A backslash takes the next character literally; a trailing lone backslash is kept
            // as-is.
            if (ch == '\\' && i + 1 < trimmed.Length)
            {
                program.Append(trimmed[++i]);
                continue;
            }
            // The first unescaped quote ends the program; an unterminated quote takes the rest of
            // the value.
            if (ch == '"') break;
            program.Append(ch);
        }

        return program.ToString().Replace("%%", "%", StringComparison.Ordinal);
    }

    /// <summary>
    /// An autostart entry no longer points at a runnable program: it names no
    /// program at all, the program lives in an AppImage mount directory (which
    /// vanishes the moment the process ends), or its absolute path no longer
    /// exists.
    /// </summary>
    public static bool IsStaleExec(string? exec, Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(fileExists);
        string? program = ExecProgram(exec);
        if (program is null) return true; // no program to launch
        // A path under an AppImage mount counts as stale even if it exists right now.
        if (program.Contains("/.mount_", StringComparison.Ordinal)) return true;
        // Only absolute paths are checked, so a bare program name is never reported stale here.
        return program.StartsWith('/') && !fileExists(program);
    }
}
