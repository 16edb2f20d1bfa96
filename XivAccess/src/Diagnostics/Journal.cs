using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using XivAccess.Ui;

namespace XivAccess.Diagnostics;

/// <summary>
/// The plugin's session log file. Every line is flushed as it is written, and
/// ordinary and verbose developer lines are capped separately.
/// </summary>
internal sealed class Journal : IDisposable
{
    /// <summary>
    /// One switch for the whole journal. Every ordinary line is always
    /// written, and only the verbose lines go through <see cref="Debug(string)"/>
    /// and <see cref="DebugTo(Action{string}, string)"/>, which are one cheap
    /// boolean read while this is off.
    /// </summary>
    private static volatile bool developer;

    /// <summary>The switch every line-emitting path reads; see <see cref="developer"/> for what it governs.</summary>
    public static bool Developer => developer;

    /// <summary>
    /// The field is volatile, so every thread sees the new value on its next read. A DeveloperLine
    /// that was already built keeps the value it read when it was constructed.
    /// </summary>
    public static void SetDeveloper(bool on)
    {
        developer = on;
    }

    /// <summary>
    /// The cap on verbose lines written while <see cref="developer"/> is on.
    /// Without it a runaway loop under the verbose switch would fill the disk.
    /// </summary>
    private const int MaxDeveloperLines = 40000;

    /// <summary>
    /// The cap on the ordinary, always-written lines.
    /// </summary>
    private const int MaxEssentialLines = 20000;

    /// <summary>
    /// Whether the line being written right now is a verbose one, so
    /// <see cref="Line"/> — the one place a line reaches the disk — knows which
    /// budget applies without every call site having to say. Per-thread, so
    /// one thread's verbose lines cannot change which budget another thread's
    /// line is charged to.
    /// </summary>
    [ThreadStatic]
    private static bool writingDeveloper;

    /// <summary>
    /// Makes the cap check, the count and the write one step across threads. Dispose takes the same
    /// lock, so it cannot close the writer in the middle of a line.
    /// </summary>
    private readonly object gate = new();

    /// <summary>Null when the file could not be opened.</summary>
    private readonly StreamWriter writer;

    /// <summary>Verbose lines written so far.</summary>
    private int developerLines;

    /// <summary>Essential lines written so far.</summary>
    private int essentialLines;

    /// <summary>
    /// Set when a cap is first exceeded. The one notice is written then, and every later line of
    /// that kind returns here without writing.
    /// </summary>
    private bool developerStopped;
    private bool essentialStopped;

    public Journal(string path)
    {
        Path = path;
        try
        {
            var folder = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // Keep the previous session's record so one that ends in a crash is
            // not the very thing that gets overwritten. Best effort.
            try
            {
                if (File.Exists(path))
                {
                    // For "session.log" this yields "session.previous.log". It overwrites any
                    // earlier copy, so only one prior session is kept.
                    File.Copy(path, System.IO.Path.ChangeExtension(path, ".previous.log"), overwrite: true);
                }
            }
            catch
            {
                // The copy is a convenience, not a requirement.
            }

            // FileMode.Create truncates the file, so the copy above has to happen first.
            // FileShare.ReadWrite lets other processes open the file while the plugin holds it.
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            // No byte-order mark. AutoFlush pushes each line to the OS as it is written, so a
            // crash loses at most the line in progress.
            writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
            {
                AutoFlush = true,
            };
        }
        catch
        {
            // With no writer, every Line returns at once, and construction never throws out of
            // this class.
            writer = null;
        }
    }

    public string Path { get; }

    /// <summary>
    /// The one place any line reaches the disk, so the cap cannot be
    /// bypassed. Ordinary lines and verbose lines each have their own budget,
    /// so a long developer session cannot crowd out the ordinary record, and
    /// <see cref="writingDeveloper"/> says which budget applies.
    /// </summary>
    public void Line(string text)
    {
        lock (gate)
        {
            if (writer == null)
            {
                return;
            }
            if (writingDeveloper)
            {
                if (developerStopped)
                {
                    return;
                }
                // A line is counted before it is written, so the file holds at most 40000 verbose
                // lines. The 40001st attempt writes the notice instead.
                if (developerLines >= MaxDeveloperLines)
                {
                    developerStopped = true;
                    try
                    {
                        // The notice goes straight to the writer, so neither budget is charged for
                        // it.
                        writer.WriteLine($"--- developer lines stopped: reached the {MaxDeveloperLines} line cap; essential lines continue ---");
                    }
                    catch
                    {
                        // Keep the plugin session alive.
                    }
                    return;
                }
                // The count goes up even if the write below fails, so failed writes still use up
                // the budget.
                developerLines++;
            }
            else
            {
                if (essentialStopped)
                {
                    return;
                }
                if (essentialLines >= MaxEssentialLines)
                {
                    essentialStopped = true;
                    try
                    {
                        writer.WriteLine($"--- stopped: reached the {MaxEssentialLines} essential line cap ---");
                    }
                    catch
                    {
                        // Keep the plugin session alive.
                    }
                    return;
                }
                essentialLines++;
            }
            try
            {
                writer.WriteLine(text);
            }
            catch
            {
                // Keep the plugin session alive.
            }
        }
    }

    public void Section(string title)
    {
        // Two lines, each charged separately. Under DebugSection both are charged to the verbose
        // budget.
        Line(string.Empty);
        Line("=== " + title + " ===");
    }

    /// <summary>
    /// A verbose line for this journal: written — and charged to the verbose
    /// budget — only while <see cref="Developer"/> is on.
    /// </summary>
    public void Debug(string text)
    {
        if (Developer) { AsDeveloper(Line, text); }
    }

    /// <summary>
    /// The <see cref="DeveloperLine"/> form of <see cref="Debug(string)"/>: the switch
    /// is read once when the handler is built, and a line that built nothing
    /// is neither formatted nor written.
    /// </summary>
    public void Debug(ref DeveloperLine line)
    {
        if (line.Enabled)
        {
            // Only a handler that was built reaches here. ToStringAndClear resets it, so it must
            // not be read twice.
            AsDeveloper(Line, line.ToStringAndClear());
        }
    }

    /// <summary>
    /// A verbose line routed through a delegate the caller was handed, charged
    /// to the verbose budget wherever it lands.
    /// </summary>
    public static void DebugTo(Action<string> log, ref DeveloperLine line)
    {
        if (line.Enabled)
        {
            AsDeveloper(log, line.ToStringAndClear());
        }
    }

    /// <summary>
    /// The <see cref="Journalist"/> form of <see cref="DebugTo(Action{string}, ref DeveloperLine)"/>.
    /// </summary>
    public static void DebugTo(Journalist log, ref DeveloperLine line)
    {
        if (line.Enabled)
        {
            AsDeveloperTo(log, line.ToStringAndClear());
        }
    }

    /// <summary>
    /// The same verbose line for whatever <c>log</c> a method was handed,
    /// written only while <see cref="Developer"/> is on.
    /// </summary>
    public static void DebugTo(Action<string> log, string text)
    {
        if (Developer) { AsDeveloper(log, text); }
    }

    /// <summary>The <see cref="Journalist"/> form of the verbose line; see <see cref="DebugTo(Action{string}, string)"/>.</summary>
    public static void DebugTo(Journalist log, string text)
    {
        if (Developer) { AsDeveloperTo(log, text); }
    }

    /// <summary>A section header that appears while <see cref="Developer"/> is on.</summary>
    public void DebugSection(string title)
    {
        if (Developer) { AsDeveloper(Section, title); }
    }

    /// <summary>
    /// Runs a verbose write with <see cref="writingDeveloper"/> set, so it is
    /// charged to the verbose budget wherever it lands.
    /// </summary>
    private static void AsDeveloper(Action<string> write, string text)
    {
        // Save and restore instead of setting false, so a nested verbose write does not clear the
        // flag for its caller. The finally restores it even when the write throws.
        var was = writingDeveloper;
        writingDeveloper = true;
        try { write(text); }
        finally { writingDeveloper = was; }
    }

    /// <summary>The <see cref="Journalist"/> twin of <see cref="AsDeveloper"/>.</summary>
    private static void AsDeveloperTo(Journalist write, string text)
    {
        var was = writingDeveloper;
        writingDeveloper = true;
        try { write(text); }
        finally { writingDeveloper = was; }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Later Line calls still find a non-null writer. Their writes throw on the disposed
            // stream and the catch in Line swallows that.
            try { writer?.Dispose(); } catch { }
        }
    }
}

/// <summary>
/// A journal line whose interpolation only happens when
/// <see cref="Journal.Developer"/> is on. Ordinary code builds the string it
/// passes before the callee can learn it will be discarded, so demoting a line
/// behind the developer switch would still pay the formatting cost on every
/// call.
///
/// The compiler routes string interpolation through an interpolated string
/// handler, so this is only reachable from an interpolated string argument:
/// ordinary lines stay plain strings and always build. While the switch is on,
/// every part is handed to an inner
/// <see cref="System.Runtime.CompilerServices.DefaultInterpolatedStringHandler"/>.
/// </summary>
[InterpolatedStringHandler]
internal ref struct DeveloperLine
{
    private DefaultInterpolatedStringHandler inner;

    public DeveloperLine(int literalLength, int formattedCount, out bool enabled)
    {
        // The compiler-recognised out bool: when it is false, the Append calls for this line are
        // skipped entirely, so no argument is formatted.
        enabled = Enabled = Journal.Developer;
        // A disabled line keeps a default inner handler, which is never appended to or read.
        inner = enabled
            ? new DefaultInterpolatedStringHandler(literalLength, formattedCount)
            : default;
    }

    /// <summary>Whether the line was built at all; a disabled line is dropped after this is read.</summary>
    public bool Enabled { get; }

    public void AppendLiteral(string value)
    {
        inner.AppendLiteral(value);
    }

    public void AppendFormatted<T>(T value)
    {
        inner.AppendFormatted(value);
    }

    public void AppendFormatted<T>(T value, string? format)
    {
        inner.AppendFormatted(value, format);
    }

    public void AppendFormatted<T>(T value, int alignment)
    {
        inner.AppendFormatted(value, alignment);
    }

    public void AppendFormatted<T>(T value, int alignment, string? format)
    {
        inner.AppendFormatted(value, alignment, format);
    }

    public void AppendFormatted(ReadOnlySpan<char> value)
    {
        inner.AppendFormatted(value);
    }

    public void AppendFormatted(ReadOnlySpan<char> value, int alignment = 0, string? format = null)
    {
        inner.AppendFormatted(value, alignment, format);
    }

    public void AppendFormatted(string? value)
    {
        inner.AppendFormatted(value);
    }

    public void AppendFormatted(string? value, int alignment = 0, string? format = null)
    {
        inner.AppendFormatted(value, alignment, format);
    }

    public void AppendFormatted(object? value, int alignment = 0, string? format = null)
    {
        inner.AppendFormatted(value, alignment, format);
    }

    public string ToStringAndClear() => inner.ToStringAndClear();
}
