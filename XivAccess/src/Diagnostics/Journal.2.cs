namespace XivAccess.Diagnostics;

/// <summary>
/// Append-only line journal. Line order is call order.
///
/// One instance may be written to from more than one thread, so the writer is not assumed to be safe to share.
/// Everything that touches the writer or the counter is inside the one lock.
/// </summary>
internal sealed class Journal : IDisposable
{
    /// <summary>
    /// The largest number of lines one run may journal before the cap is reported and further lines stop. This
    /// bounds a runaway diagnostic, and stopping at the cap is itself journalled so no run is cut short silently.
    /// </summary>
    private const int MaxLines = 40000;

    /// <summary>
    /// This is null when the constructor failed. Every later Line and Dispose call then does
    /// nothing.
    /// </summary>
    private readonly StreamWriter? writer;
    private readonly object gate = new();
    private int lineCount;
    private bool stoppedForCap;

    public string Path { get; }

    /// <param name="path">Where to write. The previous file, if any, is copied aside first.</param>
    public Journal(string path)
    {
        Path = path;
        try
        {
            string? directory = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            try
            {
                if (File.Exists(path))
                {
                    // ChangeExtension swaps only the last extension, so "run.log" is copied aside
                    // as "run.previous.log". Only one earlier run is kept.
                    File.Copy(path, System.IO.Path.ChangeExtension(path, ".previous.log"), overwrite: true);
                }
            }
            catch
            {
                // Keeping the previous run's journal is a convenience; losing it is not a reason to
                // fail to start a new one.
            }

            // FileMode.Create truncates the file. FileShare.ReadWrite lets the file be opened
            // elsewhere while it is written. AutoFlush pushes each line out as it is written, so a
            // crash keeps everything already journalled.
            writer = new StreamWriter(
                new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
                new System.Text.UTF8Encoding(false)) { AutoFlush = true };
        }
        catch
        {
            writer = null;
        }
    }

    public void Line(string text)
    {
        lock (gate)
        {
            if (writer == null || stoppedForCap)
            {
                return;
            }

            // The count is checked before it is incremented. Exactly MaxLines lines are written,
            // then one marker, and then nothing more.
            if (lineCount >= MaxLines)
            {
                stoppedForCap = true;
                try
                {
                    writer.WriteLine($"--- stopped: reached {MaxLines} line cap ---");
                }
                catch
                {
                    // A failed write is a lost diagnostic line, which is acceptable.
                }

                return;
            }

            lineCount++;
            try
            {
                writer.WriteLine(text);
            }
            catch
            {
                // A full disk or a revoked write permission is a lost diagnostic line, which is acceptable.
            }
        }
    }

    public void Section(string title)
    {
        // Both lines go through Line, so they count toward the cap and are never split apart from
        // the lock's ordering.
        Line(string.Empty);
        Line("=== " + title + " ===");
    }

    public void Dispose()
    {
        // Taking the same lock keeps disposal from racing a write in progress. Lines written after
        // disposal fail inside the catch and are dropped.
        lock (gate)
        {
            try
            {
                writer?.Dispose();
            }
            catch
            {
                // Closing can fail on a revoked handle; there is nothing further to flush.
            }
        }
    }
}
