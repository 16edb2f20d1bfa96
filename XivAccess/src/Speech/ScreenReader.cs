using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using XivAccess.Diagnostics;

namespace XivAccess.Speech;

/// <summary>
/// Speaks through the user's screen reader, by way of the screen-reader client (Tolk.dll) shipped in
/// the plugin folder. The client is loaded in the background so the game's thread never waits for it.
/// <see cref="Say"/> and <see cref="SayImportant"/> interrupt whatever is being spoken;
/// <see cref="SayQueued"/> waits its turn. While the game window is not in front, ordinary speech
/// is dropped unless the out-of-focus option is on; important speech always goes through.
/// </summary>
internal sealed class ScreenReader : IDisposable
{
    private const string ClientFile = "Tolk.dll";

    private readonly Journal journal;
    private readonly Action<string> logError;
    private readonly Func<bool> speakOutOfFocus;
    private readonly Task starting;
    private readonly object gate = new();
    private nint library;
    private unsafe delegate* unmanaged<char*, int, int> output;
    private unsafe delegate* unmanaged<int> silence;
    private unsafe delegate* unmanaged<void> unload;
    private long utterances;
    private bool disposed;

    public ScreenReader(string pluginDirectory, Journal journal, Action<string> logError, Func<bool> speakOutOfFocus)
    {
        this.journal = journal;
        this.logError = logError;
        this.speakOutOfFocus = speakOutOfFocus;
        starting = Task.Run(() => Start(Path.Combine(pluginDirectory, ClientFile)));
    }

    /// <summary>Whether a screen reader was found and speech goes through it.</summary>
    public bool IsAvailable { get; private set; }

    /// <summary>The screen reader's name, once one is found.</summary>
    public string EngineName { get; private set; } = string.Empty;

    /// <summary>Why there is no speech; null while starting or when speech is available.</summary>
    public string? Failure { get; private set; }

    /// <summary>The last text handed to the screen reader, for "/xiva repeat"; empty before the first.</summary>
    public string LastSpoken { get; private set; } = string.Empty;

    /// <summary>How many texts have been handed to the screen reader since the plugin started.</summary>
    public long Utterances => Interlocked.Read(ref utterances);

    /// <summary>Whether the background start has finished, waiting at most <paramref name="timeout"/>.</summary>
    public bool WaitUntilReady(TimeSpan timeout) => starting.Wait(timeout);

    /// <summary>Speaks <paramref name="text"/> at once, cutting off whatever was being spoken.</summary>
    public void Say(string text) => Speak(text, interrupt: true, important: false);

    /// <summary>Speaks <paramref name="text"/> after whatever is being spoken.</summary>
    public void SayQueued(string text) => Speak(text, interrupt: false, important: false);

    /// <summary>Speaks <paramref name="text"/> at once, even while the game window is not in front.</summary>
    public void SayImportant(string text) => Speak(text, interrupt: true, important: true);

    /// <summary>Silences the screen reader and drops what it had queued.</summary>
    public unsafe void Stop()
    {
        lock (gate)
        {
            if (IsAvailable && !disposed)
            {
                silence();
            }
        }
    }

    public unsafe void Dispose()
    {
        try
        {
            starting.Wait();
        }
        catch (AggregateException)
        {
        }

        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (library != 0)
            {
                if (unload != null)
                {
                    unload();
                }
                NativeLibrary.Free(library);
                library = 0;
            }
        }
    }

    private unsafe void Speak(string text, bool interrupt, bool important)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        if (!important && !speakOutOfFocus() && !GameWindow.IsInFront())
        {
            journal.Debug($"[speech] not spoken, the game is not in front: {text}");
            return;
        }

        lock (gate)
        {
            if (!IsAvailable || disposed)
            {
                journal.Debug($"[speech] no screen reader for: {text}");
                return;
            }
            fixed (char* chars = text)
            {
                if (output(chars, interrupt ? 1 : 0) == 0)
                {
                    journal.Line($"[speech] the screen reader refused: {text}");
                    return;
                }
            }
            LastSpoken = text;
            Interlocked.Increment(ref utterances);
        }
        journal.Debug($"[speech] {(interrupt ? "said" : "queued")}: {text}");
    }

    private unsafe void Start(string clientPath)
    {
        try
        {
            if (!NativeLibrary.TryLoad(clientPath, out var handle))
            {
                Fail($"the screen-reader client {clientPath} could not be loaded");
                return;
            }
            lock (gate)
            {
                library = handle;
                var load = (delegate* unmanaged<void>)NativeLibrary.GetExport(handle, "Tolk_Load");
                var detect = (delegate* unmanaged<char*>)NativeLibrary.GetExport(handle, "Tolk_DetectScreenReader");
                output = (delegate* unmanaged<char*, int, int>)NativeLibrary.GetExport(handle, "Tolk_Output");
                silence = (delegate* unmanaged<int>)NativeLibrary.GetExport(handle, "Tolk_Silence");
                unload = (delegate* unmanaged<void>)NativeLibrary.GetExport(handle, "Tolk_Unload");
                load();
                var name = detect();
                if (name == null)
                {
                    Fail("no screen reader is running");
                    return;
                }
                EngineName = new string(name);
                IsAvailable = true;
            }
            journal.Line($"[speech] speaking through {EngineName}");
        }
        catch (Exception ex)
        {
            Fail($"the screen-reader client failed to start: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void Fail(string reason)
    {
        Failure = reason;
        journal.Line($"[speech] unavailable: {reason}");
        logError($"XivAccess speech is unavailable: {reason}");
    }

    /// <summary>Whether the foreground window belongs to this process, the game's.</summary>
    private static class GameWindow
    {
        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

        public static bool IsInFront()
        {
            var window = GetForegroundWindow();
            return window != 0 && GetWindowThreadProcessId(window, out var process) != 0 && process == (uint)Environment.ProcessId;
        }
    }
}
