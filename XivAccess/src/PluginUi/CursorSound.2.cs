namespace XivAccess.PluginUi;

/// <summary>
/// One game sound when the plugin interface moves: the configured cursor,
/// confirm or cancel sound.
/// </summary>
/// <remarks>
/// Requests may arrive from any thread, hence the interlock; the sound itself
/// is played on the next framework update.
/// </remarks>
internal sealed class CursorSound
{
    private readonly XivAccess.Diagnostics.Journal journal;
    private readonly Configuration config;
    /// <summary>
    /// Sound ids below zero mean nothing is queued, so any negative configured id also silences
    /// that sound.
    /// </summary>
    private const int None = -1;
    /// <summary>
    /// Written only on the update thread; once true it stays true for the life of this instance.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Shared between requesting threads and the update thread, so every access goes through
    /// Interlocked.Exchange.
    /// </summary>
    private int pending = None;

    public CursorSound(XivAccess.Diagnostics.Journal journal,
        Configuration config)
    {
        this.journal = journal;
        this.config = config;
    }

    public void Request()
    {
        Ask(this.config.PluginUiCursorSoundId, respectSetting: true);
    }

    public void Confirm()
    {
        Ask(this.config.PluginUiConfirmSoundId, respectSetting: true);
    }

    public void Cancel()
    {
        Ask(this.config.PluginUiCancelSoundId, respectSetting: true);
    }

    /// <summary>
    /// A change to a sound id should be audible once, not only at the next
    /// movement of the plugin interface.
    /// </summary>
    public void Preview(int soundId)
    {
        // A preview ignores the on/off setting so the chosen id can be heard while the setting is
        // off.
        Ask(soundId, respectSetting: false);
    }

    private void Ask(int soundId, bool respectSetting)
    {
        // Reads failed without a lock; a request racing the failure is dropped again in OnUpdate,
        // which checks failed too.
        if (this.failed || soundId < 0)
        {
            return;
        }
        if (respectSetting && !this.config.PluginUiCursorSound)
        {
            return;
        }
        // A later request overwrites an earlier one not yet played; requests are not queued.
        System.Threading.Interlocked.Exchange(ref this.pending, soundId);
    }

    /// <summary>
    /// Call every framework update. Plays at most one pending sound; whichever
    /// id was last requested between two updates is the one heard.
    /// </summary>
    public unsafe void OnUpdate()
    {
        // Taking and clearing in one exchange means a request arriving after this line waits for
        // the next update instead of being lost or played twice.
        int pendingSound = System.Threading.Interlocked.Exchange(
            ref this.pending, None);
        if (this.failed || pendingSound < 0)
        {
            return;
        }
        try
        {
            // The cast is safe from sign issues because negative ids are filtered out just above.
            FFXIVClientStructs.FFXIV.Client.UI.UIGlobals.PlaySoundEffect(
                (uint)pendingSound, null, null, 0);
        }
        catch (System.Exception ex)
        {
            // A failure turns this sound off rather than failing on every update.
            this.failed = true;
            // Logged once, since failed stops every later attempt.
            this.journal.Line("[cursor sound] disabled after " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
