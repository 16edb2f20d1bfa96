// Stand-in for the framework's function hooks (Dalamud.Hooking.Hook<T>, IGameInteropProvider), the
// least the game audio probe needs. Plugin windows keep a fuller copy of these (Hooking/PluginUi.cs);
// where both are merged, this file goes.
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
}
