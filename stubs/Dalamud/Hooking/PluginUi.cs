// Stand-in for the framework's hooking service (Dalamud.Hooking, IGameInteropProvider), the least the
// plugin-window capture needs: a hook over a function address that keeps its detour and reaches the
// original through the address. Nothing in the process is rewritten; the host finds the enabled
// detour for an address and calls it in place of the function.
using System.Runtime.InteropServices;
using Dalamud.Hooking;

namespace Dalamud.Hooking
{
    /// <summary>A detour over the function at <see cref="Address"/>.</summary>
    public sealed partial class Hook<T> : IDisposable
        where T : Delegate
    {
        private T? original;

        internal Hook(nint address, T detour)
        {
            Address = address;
            Detour = detour;
        }

        public nint Address { get; }

        /// <summary>What the host calls in place of the function while the hook is enabled.</summary>
        public T Detour { get; }

        public bool IsEnabled { get; private set; }

        public bool IsDisposed { get; private set; }

        /// <summary>The function itself, called through its address.</summary>
        public T Original => original ??= Marshal.GetDelegateForFunctionPointer<T>(Address);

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
}

namespace Dalamud.Plugin.Services
{
    public partial interface IGameInteropProvider
    {
        Hook<T> HookFromAddress<T>(nint address, T detour)
            where T : Delegate;
    }

    /// <summary>The stand-in's hooking service: keeps every hook made, by address.</summary>
    public sealed partial class GameInteropProvider : IGameInteropProvider
    {
        private readonly List<object> hooks = new();

        public Hook<T> HookFromAddress<T>(nint address, T detour)
            where T : Delegate
        {
            if (address == 0)
            {
                throw new ArgumentException("a hook needs a function address", nameof(address));
            }

            var hook = new Hook<T>(address, detour);
            hooks.Add(hook);
            return hook;
        }

        /// <summary>The enabled detour over <paramref name="address"/>, for the host to call; null when none.</summary>
        public T? EnabledDetour<T>(nint address)
            where T : Delegate =>
            hooks.OfType<Hook<T>>().LastOrDefault(hook => hook.Address == address && hook.IsEnabled && !hook.IsDisposed)?.Detour;
    }
}
