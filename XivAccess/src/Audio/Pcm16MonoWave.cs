/*
 * Turns a WAV file on disk into float samples, checking the RIFF container and the format before
 * any conversion. Read walks the chunk list once; a later fmt or data chunk overwrites an earlier
 * one, so the last of each wins. After the walk, the collected format is compared with the
 * caller's sample rate and the data is decoded. Failures found by its own checks throw coded
 * exceptions directly. Any other exception, from I/O, overflow or a short read in FourCc, is
 * wrapped under "tone.read".
 */
using System.Buffers.Binary;
using System.Text;

namespace XivAccess.Audio;

/// Loads only the beacon tone: one data chunk of little-endian signed 16-bit
/// mono PCM at the requested sample rate. Unfamiliar RIFF chunks are skipped
/// at even boundaries; malformed required chunks fail with stable reason codes
/// so diagnostics can distinguish bad data from a missing or unreadable file.
internal static class Pcm16MonoWave
{
    internal static float[] Read(string path, int expectedSampleRate)
    {
        string full = Path.GetFullPath(path);
        if (!File.Exists(full))
            throw new BeaconAudioException("tone.missing", "beacon tone is missing: " + full);
        try
        {
            using var stream = File.OpenRead(full);
            using var reader = new BinaryReader(stream, Encoding.ASCII, false);
            if (FourCc(reader) != "RIFF")
                throw new BeaconAudioException("tone.riff", full + " has no RIFF header");
            uint riffLength = reader.ReadUInt32();
            if (FourCc(reader) != "WAVE")
                throw new BeaconAudioException("tone.wave", full + " is not a WAVE file");
            // The RIFF length counts everything after the 8-byte "RIFF"+length header, so it may
            // not exceed the file length minus 8. A smaller value is accepted, because the chunk
            // loop below walks to the physical end of the file, not to riffLength.
            if (riffLength > stream.Length - 8)
                throw new BeaconAudioException("tone.riff_length",
                    $"{full} RIFF length {riffLength} exceeds file length {stream.Length}");

            WaveFormat? waveFormat = null;
            byte[]? data = null;
            // The loop runs only while a full 8-byte chunk header remains. A trailing fragment of
            // 7 bytes or fewer is ignored rather than treated as an error.
            while (stream.Position <= stream.Length - 8)
            {
                string id = FourCc(reader);
                uint length = reader.ReadUInt32();
                // Checked: the chunk end must not wrap.
                long end = checked(stream.Position + length);
                if (end > stream.Length)
                    throw new BeaconAudioException("tone.chunk_length",
                        $"{full} chunk {id} ends at {end}, beyond file length {stream.Length}");
                if (id == "fmt ")
                {
                    if (length < 16)
                        throw new BeaconAudioException("tone.fmt_length",
                            $"{full} fmt chunk is only {length} bytes");
                    // Because these reads sit inside checked, a 32-bit field above int.MaxValue
                    // makes the int cast throw OverflowException, which is reported as
                    // "tone.read". An fmt chunk longer than 16 bytes is fine, because its extra
                    // bytes are skipped when the position jumps to end.
                    waveFormat = checked(new WaveFormat(
                        reader.ReadUInt16(), reader.ReadUInt16(), (int)reader.ReadUInt32(),
                        (int)reader.ReadUInt32(), reader.ReadUInt16(), reader.ReadUInt16()));
                }
                else if (id == "data")
                {
                    // The allocation and ReadBytes are 32-bit bounded.
                    if (length > int.MaxValue)
                        throw new BeaconAudioException("tone.data_length",
                            $"{full} data chunk is too large: {length}");
                    // The end-of-file check above already bounds length, so a short read here
                    // means the stream ended early. That EndOfStreamException is then wrapped as
                    // "tone.read".
                    data = reader.ReadBytes((int)length);
                    if (data.Length != length)
                        throw new EndOfStreamException($"expected {length} data bytes, read {data.Length}");
                }
                // Odd-length chunks carry one pad byte. Jumping to the computed end also skips
                // whatever part of a chunk was not read: a 17-byte chunk whose body starts at 20
                // ends at 37, so the next header is read at 38.
                stream.Position = end + (length & 1); // RIFF word padding
            }
            if (waveFormat is null)
                throw new BeaconAudioException("tone.fmt_missing", full + " contains no fmt chunk");
            if (data is null || data.Length == 0)
                throw new BeaconAudioException("tone.data_missing", full + " contains no audio samples");
            var format = (WaveFormat)waveFormat;
            // For 16-bit mono, ByteRate must be twice the sample rate and BlockAlign 2, so a 48000
            // Hz tone needs a byte rate of 96000.
            if (format.FormatTag != 1 || format.Channels != 1 ||
                format.SampleRate != expectedSampleRate || format.BitsPerSample != 16 ||
                format.BlockAlign != 2 || format.ByteRate != expectedSampleRate * 2)
                throw new BeaconAudioException("tone.format",
                    $"{full} expected mono {expectedSampleRate} Hz 16-bit PCM; actual " +
                    $"format={format.FormatTag}, channels={format.Channels}, rate={format.SampleRate}, " +
                    $"bits={format.BitsPerSample}, blockAlign={format.BlockAlign}, byteRate={format.ByteRate}");
            // An odd byte count would leave a trailing half sample, so it is rejected instead of
            // silently truncated by the division below.
            if ((data.Length & 1) != 0)
                throw new BeaconAudioException("tone.data_alignment",
                    $"{full} has an odd PCM data length of {data.Length}");

            // /32768 gives samples in [-1, 1), with INT16_MIN mapping to exactly -1.
            var samples = new float[data.Length / 2];
            // Each sample is two bytes read little-endian as signed. Bytes 00 80 give -32768,
            // which becomes -1.0, and FF 7F give 32767, which becomes about 0.99997.
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(i * 2, 2)) / 32768f;
            return samples;
        }
        catch (BeaconAudioException) { throw; }
        catch (Exception ex)
        {
            throw new BeaconAudioException("tone.read", $"could not read {full}: {ex.GetType().Name}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Reads exactly four bytes as ASCII and throws EndOfStreamException on a shorter read, so a
    /// truncated identifier never compares equal to a real one.
    /// </summary>
    private static string FourCc(BinaryReader reader)
    {
        byte[] bytes = reader.ReadBytes(4);
        if (bytes.Length != 4) throw new EndOfStreamException("incomplete four-character chunk id");
        return Encoding.ASCII.GetString(bytes);
    }

    private readonly record struct WaveFormat(ushort FormatTag, ushort Channels, int SampleRate,
        int ByteRate, ushort BlockAlign, ushort BitsPerSample);
}
