namespace XivAccess.Audio;

internal sealed unsafe partial class GameSound
{
    /// <summary>
    /// Hands NavObstruction's per-voice obstruction records to the native part, which moves each
    /// voice's gain and filter toward them and writes where they are now into <paramref name="output"/>.
    /// </summary>
    internal void NavObstruct(NavObstruction.NativeVoiceIn* input, int count, NavObstruction.NativeVoiceOut* output)
    {
        if (context == null || nativeNavObstruct == 0)
            return;
        ((delegate* unmanaged<void*, NavObstruction.NativeVoiceIn*, int, NavObstruction.NativeVoiceOut*, void>)nativeNavObstruct)(context, input, count, output);
    }
}
