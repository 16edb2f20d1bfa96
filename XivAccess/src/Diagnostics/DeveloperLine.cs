/*
 * Builds the text of developer-only journal lines, but only while Journal.Developer is set. The
 * constructor reports that flag through its out parameter, and the interpolated-string handler
 * pattern then skips every Append call when the flag is false. When the flag is true, each Append
 * forwards unchanged to a standard DefaultInterpolatedStringHandler, and the caller takes the
 * finished text from ToStringAndClear.
 */
using System;
using System.Runtime.CompilerServices;

namespace XivAccess.Diagnostics;

/// <summary>
/// Interpolated text for developer-only lines: while the journal is off
/// nothing is formatted.
/// </summary>
[InterpolatedStringHandler]
internal ref struct DeveloperLine
{
    private DefaultInterpolatedStringHandler inner;

    public DeveloperLine(int literalLength, int formattedCount, out bool enabled)
    {
        // The flag is read once per line, so a line begun while enabled is formatted in full even
        // if the journal is switched off partway through.
        enabled = Enabled = Journal.Developer;
        // When disabled, the inner handler is left default and is never sized, because no Append
        // call reaches it.
        inner = enabled ? new DefaultInterpolatedStringHandler(literalLength, formattedCount) : default;
    }

    public bool Enabled { get; }

    public void AppendLiteral(string value) => inner.AppendLiteral(value);

    public void AppendFormatted<T>(T value) => inner.AppendFormatted(value);

    public void AppendFormatted<T>(T value, string? format) => inner.AppendFormatted(value, format);

    public void AppendFormatted<T>(T value, int alignment) => inner.AppendFormatted(value, alignment);

    public void AppendFormatted<T>(T value, int alignment, string? format) => inner.AppendFormatted(value, alignment, format);

    public void AppendFormatted(ReadOnlySpan<char> value) => inner.AppendFormatted(value);

    public void AppendFormatted(ReadOnlySpan<char> value, int alignment = 0, string? format = null) => inner.AppendFormatted(value, alignment, format);

    public void AppendFormatted(string? value) => inner.AppendFormatted(value);

    public void AppendFormatted(string? value, int alignment = 0, string? format = null) => inner.AppendFormatted(value, alignment, format);

    public void AppendFormatted(object? value, int alignment = 0, string? format = null) => inner.AppendFormatted(value, alignment, format);

    public string ToStringAndClear() => inner.ToStringAndClear();
}
