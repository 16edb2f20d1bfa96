using System.Runtime.InteropServices;
using XivAccess.Host;

namespace XivAccess.Tests.Plugin;

/// <summary>
/// Runs the plugin as the host example does (stand-in services and game, the plugin created from
/// its folder) and returns what it printed: chat lines ("[chat] ..."), speech ("[speech] ...",
/// "[speech queued] ..."), and the game changes the host applied ("[game] ...").
/// </summary>
internal static class PluginRun
{
    /// <summary>
    /// Starts the plugin in a game made from <paramref name="game"/> (JSON as in stubs/Host/sample-game.json;
    /// null for an empty game), waits for its greeting, hands it each line as the host does, and disposes it.
    /// </summary>
    public static string Run(string? game, params string[] lines) => Run(game, null, lines);

    /// <summary>The same, calling <paramref name="setUp"/> with the host before the lines, for game state a line cannot make.</summary>
    public static string Run(string? game, Action<FrameworkHost>? setUp, params string[] lines)
    {
        var folder = Directory.CreateTempSubdirectory("xivaccess-plugin-").FullName;
        var output = Path.Combine(folder, "output.txt");
        Console.Out.Flush();
        var saved = dup(1);
        try
        {
            using (var file = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
                // The test runner keeps Console.Out for itself: chat goes to standard output with the speech.
                var console = Console.Out;
                using var standardOutput = new StreamWriter(new StandardOutput()) { AutoFlush = true };
                Console.SetOut(standardOutput);
                try
                {
                    using var host = new FrameworkHost(AppContext.BaseDirectory, game, new DirectoryInfo(Path.Combine(folder, "pluginConfigs", "XivAccess")));
                    // Speech starts in the background; the plugin greets on the first frame after it is ready.
                    for (var i = 0; i < 200 && !Read(output).Contains("Xiv Access ready"); i++)
                    {
                        host.Frame();
                        Thread.Sleep(10);
                    }
                    setUp?.Invoke(host);
                    foreach (var line in lines)
                    {
                        host.Handle(line);
                        host.Frame();
                    }
                }
                finally
                {
                    Console.SetOut(console);
                    dup2(saved, 1);
                }
            }
            return File.ReadAllText(output);
        }
        finally
        {
            close(saved);
            Directory.Delete(folder, recursive: true);
        }
    }

    private static string Read(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    /// <summary>The sample game the README starts the host with.</summary>
    public static string SampleGame => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-game.json"));

    [DllImport("libc")]
    private static extern int dup(int fd);

    [DllImport("libc")]
    private static extern unsafe nint write(int fd, byte* buffer, nint count);

    /// <summary>Writes through file descriptor 1 itself, so managed and native output keep their order.</summary>
    private sealed class StandardOutput : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override unsafe void Write(byte[] buffer, int offset, int count)
        {
            fixed (byte* bytes = buffer)
            {
                for (var done = 0; done < count;)
                {
                    done += (int)write(1, bytes + offset + done, count - done);
                }
            }
        }
    }

    [DllImport("libc")]
    private static extern int dup2(int fd, int target);

    [DllImport("libc")]
    private static extern int close(int fd);
}
