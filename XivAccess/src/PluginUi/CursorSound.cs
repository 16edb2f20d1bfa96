/*
 * Holds at most one pending game sound effect and plays it when OnUpdate is called. Request,
 * Confirm and Cancel use configured ids and only when the cursor sound setting is on, while
 * Preview ignores that setting. A newer request overwrites one not yet played. OnUpdate takes and
 * clears the pending id in one atomic step, and the first exception from the game call disables
 * all further sounds for this instance.
 */
namespace XivAccess.PluginUi;

using System.Threading;
using XivAccess.Diagnostics;

internal sealed class CursorSound
{
    private readonly Journal journal;
    private readonly Configuration config;
    /// <summary>
    /// -1 marks an empty slot, and any negative id is skipped the same way.
    /// </summary>
    private const int None = -1;
    private bool failed;
    private int pending = None;

    public CursorSound(Journal journal, Configuration config)
    {
        this.journal = journal;
        this.config = config;
    }

    public void Request() => Ask(config.PluginUiCursorSoundId, respectSetting: true);
    public void Confirm() => Ask(config.PluginUiConfirmSoundId, respectSetting: true);
    public void Cancel() => Ask(config.PluginUiCancelSoundId, respectSetting: true);
    public void Preview(int soundId) => Ask(soundId, respectSetting: false);

    private void Ask(int soundId, bool respectSetting)
    {
        if (this.failed || soundId < 0)
            return;
        if (respectSetting && !this.config.PluginUiCursorSound)
            return;
        Interlocked.Exchange(ref this.pending, soundId);
    }

    public unsafe void OnUpdate()
    {
        var sound = Interlocked.Exchange(ref this.pending, None);
        if (this.failed || sound < 0)
            return;
        try
        {
            FFXIVClientStructs.FFXIV.Client.UI.UIGlobals.PlaySoundEffect((uint)sound, null, null, 0);
        }
        catch (Exception exception)
        {
            this.failed = true;
            this.journal.Line("[cursor sound] disabled after " + exception.GetType().Name + ": " + exception.Message);
        }
    }
}
