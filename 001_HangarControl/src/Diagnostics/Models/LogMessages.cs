/*
 * Declares six interpolated string handler types, one per log level, which all forward to the
 * shared LogMessageText buffer. Each constructor sets the out isEnabled flag from the level check.
 * When that flag is false, C# skips every AppendLiteral and AppendFormatted call, so a dropped
 * entry costs no formatting and no buffer. ToStringAndClear hands over the built text once and
 * then empties the buffer.
 */
using System.Runtime.CompilerServices;
using System.Text;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Diagnostics.Models;

// Interpolated-string handlers for the level-specific log calls. The constructor asks the sink
// (the given ILogService, or HcLog's attached one) whether the level is written for the module;
// when it is not, the holes are never formatted and the text stays empty.

/// <summary>Text buffer shared by the six level handlers; null while the entry is dropped.</summary>
internal struct LogMessageText
{
    /// <summary>
    /// Null marks the entry as dropped; every append checks it first.
    /// </summary>
    private StringBuilder? _sb;

    public LogMessageText(int literalLength, int formattedCount, bool enabled)
        => _sb = enabled ? new StringBuilder(literalLength + formattedCount * 11) : null;

    public bool IsEnabled => _sb != null;

    public void AppendLiteral(string value) => _sb?.Append(value);

    public void AppendFormatted<T>(T value, int alignment = 0, string? format = null)
    {
        if (_sb == null) return;
        // IFormattable values use the format string with no format provider, so the current
        // culture applies. Other values use ToString, and a null value adds nothing.
        var text = value is IFormattable f ? f.ToString(format, null) : value?.ToString() ?? string.Empty;
        // Positive alignment pads on the left and negative on the right: 7 with 3 gives "  7", and
        // with -3 gives "7  ". Longer text is kept whole.
        if (alignment > 0) text = text.PadLeft(alignment);
        else if (alignment < 0) text = text.PadRight(-alignment);
        _sb.Append(text);
    }

    public string ToStringAndClear()
    {
        var text = _sb?.ToString() ?? string.Empty;
        // The buffer is dropped after reading, so a second call returns an empty string.
        _sb = null;
        return text;
    }
}

[InterpolatedStringHandler]
public struct TraceMessage
{
    /// <summary>
    /// A field of the handler struct, so each append changes it in place.
    /// </summary>
    private LogMessageText _text;

    /// <summary>
    /// Without a logger argument, HcLog's level check decides.
    /// </summary>
    public TraceMessage(int literalLength, int formattedCount, string moduleId, out bool isEnabled)
        => _text = new LogMessageText(literalLength, formattedCount, isEnabled = HcLog.IsEnabled(moduleId, LogLevel.Trace));

    /// <summary>
    /// When a logger is given, a null logger disables the entry rather than falling back to HcLog.
    /// </summary>
    public TraceMessage(int literalLength, int formattedCount, ILogService logger, string moduleId, out bool isEnabled)
        => _text = new LogMessageText(literalLength, formattedCount, isEnabled = logger != null && logger.IsEnabled(moduleId, LogLevel.Trace));

    /// <summary>
    /// Matches the isEnabled value the constructor returned.
    /// </summary>
    public bool IsEnabled => _text.IsEnabled;
    public void AppendLiteral(string value) => _text.AppendLiteral(value);
    /// <summary>
    /// The four overloads cover the hole forms {x}, {x:fmt}, {x,n} and {x,n:fmt}; a missing part
    /// defaults to alignment 0 or no format.
    /// </summary>
    public void AppendFormatted<T>(T value) => _text.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string? format) => _text.AppendFormatted(value, 0, format);
    public void AppendFormatted<T>(T value, int alignment) => _text.AppendFormatted(value, alignment);
    public void AppendFormatted<T>(T value, int alignment, string? format) => _text.AppendFormatted(value, alignment, format);
    public string ToStringAndClear() => _text.ToStringAndClear();
}

/// <summary>
/// Works like TraceMessage, but text is only built when Verbose is enabled for the module.
/// </summary>
[InterpolatedStringHandler]
public struct VerboseMessage
{
    private LogMessageText _text;

    public VerboseMessage(int literalLength, int formattedCount, string moduleId, out bool isEnabled)
        => _text = new LogMessageText(literalLength, formattedCount, isEnabled = HcLog.IsEnabled(moduleId, LogLevel.Verbose));

    public VerboseMessage(int literalLength, int formattedCount, ILogService logger, string moduleId, out bool isEnabled)
        => _text = new LogMessageText(literalLength, formattedCount, isEnabled = logger != null && logger.IsEnabled(moduleId, LogLevel.Verbose));

    public bool IsEnabled => _text.IsEnabled;
    public void AppendLiteral(string value) => _text.AppendLiteral(value);
    public void AppendFormatted<T>(T value) => _text.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string? format) => _text.AppendFormatted(value, 0, format);
    public void AppendFormatted<T>(T value, int alignment) => _text.AppendFormatted(value, alignment);
    public void AppendFormatted<T>(T value, int alignment, string? format) => _text.AppendFormatted(value, alignment, format);
    public string ToStringAndClear() => _text.ToStringAndClear();
}

/// <summary>
/// Works like TraceMessage, but text is only built when Info is enabled for the module.
/// </summary>
[InterpolatedStringHandler]
public struct InfoMessage
{
    private LogMessageText _text;

    public InfoMessage(int literalLength, int formattedCount, string moduleId, out bool isEnabled)
        => _text = new LogMessageText(literalLength, formattedCount, isEnabled = HcLog.IsEnabled(moduleId, LogLevel.Info));

    public InfoMessage(int literalLength, int formattedCount, ILogService logger, string moduleId, out bool isEnabled)
        => _text = new LogMessageText(literalLength, formattedCount, isEnabled = logger != null && logger.IsEnabled(moduleId, LogLevel.Info));

    public bool IsEnabled => _text.IsEnabled;
    public void AppendLiteral(string value) => _text.AppendLiteral(value);
    public void AppendFormatted<T>(T value) => _text.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string? format) => _text.AppendFormatted(value, 0, format);
    public void AppendFormatted<T>(T value, int alignment) => _text.AppendFormatted(value, alignment);
    public void AppendFormatted<T>(T value, int alignment, string? format) => _text.AppendFormatted(value, alignment, format);
    public string ToStringAndClear() => _text.ToStringAndClear();
}

/// <summary>
/// Works like TraceMessage, but text is only built when Warning is enabled for the module.
/// </summary>
[InterpolatedStringHandler]
public struct WarningMessage
{
    private LogMessageText _text;

    public WarningMessage(int literalLength, int formattedCount, string moduleId, out bool isEnabled)
        => _text = new LogMessageText(literalLength, formattedCount, isEnabled = HcLog.IsEnabled(moduleId, LogLevel.Warning));

    public WarningMessage(int literalLength, int formattedCount, ILogService logger, string moduleId, out bool isEnabled)
        => _text = new LogMessageText(literalLength, formattedCount, isEnabled = logger != null && logger.IsEnabled(moduleId, LogLevel.Warning));

    public bool IsEnabled => _text.IsEnabled;
    public void AppendLiteral(string value) => _text.AppendLiteral(value);
    public void AppendFormatted<T>(T value) => _text.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string? format) => _text.AppendFormatted(value, 0, format);
    public void AppendFormatted<T>(T value, int alignment) => _text.AppendFormatted(value, alignment);
    public void AppendFormatted<T>(T value, int alignment, string? format) => _text.AppendFormatted(value, alignment, format);
    public string ToStringAndClear() => _text.ToStringAndClear();
}

/// <summary>
/// Works like TraceMessage, but text is only built when Error is enabled for the module.
/// </summary>
[InterpolatedStringHandler]
public struct ErrorMessage
{
    private LogMessageText _text;

    public ErrorMessage(int literalLength, int formattedCount, string moduleId, out bool isEnabled)
        => _text = new LogMessageText(literalLength, formattedCount, isEnabled = HcLog.IsEnabled(moduleId, LogLevel.Error));

    public ErrorMessage(int literalLength, int formattedCount, ILogService logger, string moduleId, out bool isEnabled)
        => _text = new LogMessageText(literalLength, formattedCount, isEnabled = logger != null && logger.IsEnabled(moduleId, LogLevel.Error));

    public bool IsEnabled => _text.IsEnabled;
    public void AppendLiteral(string value) => _text.AppendLiteral(value);
    public void AppendFormatted<T>(T value) => _text.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string? format) => _text.AppendFormatted(value, 0, format);
    public void AppendFormatted<T>(T value, int alignment) => _text.AppendFormatted(value, alignment);
    public void AppendFormatted<T>(T value, int alignment, string? format) => _text.AppendFormatted(value, alignment, format);
    public string ToStringAndClear() => _text.ToStringAndClear();
}

/// <summary>
/// Works like TraceMessage, but text is only built when Critical is enabled for the module.
/// </summary>
[InterpolatedStringHandler]
public struct CriticalMessage
{
    private LogMessageText _text;

    public CriticalMessage(int literalLength, int formattedCount, string moduleId, out bool isEnabled)
        => _text = new LogMessageText(literalLength, formattedCount, isEnabled = HcLog.IsEnabled(moduleId, LogLevel.Critical));

    public CriticalMessage(int literalLength, int formattedCount, ILogService logger, string moduleId, out bool isEnabled)
        => _text = new LogMessageText(literalLength, formattedCount, isEnabled = logger != null && logger.IsEnabled(moduleId, LogLevel.Critical));

    public bool IsEnabled => _text.IsEnabled;
    public void AppendLiteral(string value) => _text.AppendLiteral(value);
    public void AppendFormatted<T>(T value) => _text.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string? format) => _text.AppendFormatted(value, 0, format);
    public void AppendFormatted<T>(T value, int alignment) => _text.AppendFormatted(value, alignment);
    public void AppendFormatted<T>(T value, int alignment, string? format) => _text.AppendFormatted(value, alignment, format);
    /// <summary>
    /// Returns the text once; calling it again gives an empty string.
    /// </summary>
    public string ToStringAndClear() => _text.ToStringAndClear();
}
