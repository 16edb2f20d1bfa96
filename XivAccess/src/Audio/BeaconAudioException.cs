/*
 * Pairs each audio failure with a short Code string, such as "phonon.hash", so callers can tell
 * failures apart without parsing the message.
 */
namespace XivAccess.Audio;

internal sealed class BeaconAudioException : Exception
{
    internal BeaconAudioException(string code, string message) : base(message)
        => Code = code;

    internal BeaconAudioException(string code, string message, Exception innerException) : base(message, innerException)
        => Code = code;

    internal string Code { get; }
}
