// Stand-in for the framework's hooking service (Dalamud.Hooking, IGameInteropProvider). The game's
// code is not in this process, so no function can be hooked: every request says so by throwing, and
// Hook<T> has only the members the plugin calls on a hook it holds.
using System.Runtime.InteropServices;
using Dalamud.Hooking;

namespace Dalamud.Hooking
{
    /// <summary>A detour over the function at <see cref="Address"/>.</summary>
    public sealed partial class Hook<T> : IDisposable
        where T : Delegate
    {
        private T? original;

        public nint Address { get; }

        public bool IsEnabled { get; private set; }

        /// <summary>The function itself, called through its address.</summary>
        public T Original => original ??= Marshal.GetDelegateForFunctionPointer<T>(Address);

        public void Enable() => IsEnabled = true;

        public void Disable() => IsEnabled = false;

        public void Dispose() => IsEnabled = false;
    }
}

namespace Dalamud.Plugin.Services
{
    public partial interface IGameInteropProvider
    {
        Hook<T> HookFromAddress<T>(nint address, T detour)
            where T : Delegate;
    }

    /// <summary>The stand-in's hooking service: no hook can be made here.</summary>
    public sealed partial class GameInteropProvider : IGameInteropProvider
    {
        public Hook<T> HookFromAddress<T>(nint address, T detour)
            where T : Delegate =>
            throw new InvalidOperationException($"no hook can be made at 0x{address:X}: the game's code is not in this process");
    }
}
