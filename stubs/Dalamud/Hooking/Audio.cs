// Stand-in for the framework's assembly hooks (Dalamud.Hooking.AsmHook) and the members of its
// function hooks the game-sound code reads. Nothing here rewrites code: the game's code is not in
// this process, so an assembly hook cannot be made and its constructor says so, as the framework
// does when it cannot patch the address it is given.
namespace Dalamud.Hooking
{
    /// <summary>How an assembly hook runs its code against the original instructions.</summary>
    public enum AsmHookBehaviour
    {
        ExecuteFirst,
        ExecuteAfter,
        DoNotExecuteOriginal,
    }

    /// <summary>Assembly spliced in at an address of the game's code.</summary>
    public sealed partial class AsmHook : IDisposable
    {
        public AsmHook(nint address, byte[] assembly, string name, AsmHookBehaviour behaviour)
        {
            ArgumentNullException.ThrowIfNull(assembly);
            throw new InvalidOperationException(
                $"{name}: cannot patch 0x{address:X} ({assembly.Length} bytes, {behaviour}): the game's code is not loaded in this process");
        }

        public nint Address { get; }

        public bool IsEnabled { get; private set; }

        public bool IsDisposed { get; private set; }

        public void Enable()
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            IsEnabled = true;
        }

        public void Disable() => IsEnabled = false;

        public void Dispose()
        {
            IsEnabled = false;
            IsDisposed = true;
        }
    }

    public sealed partial class Hook<T>
        where T : Delegate
    {
        /// <summary>The original, callable even after the hook is disposed.</summary>
        public T OriginalDisposeSafe => Original;

        /// <summary>Which hooking backend made the hook.</summary>
        public string BackendName => "stand-in (no code is rewritten)";
    }
}
