/*
 * Loads a WAVE tone from disk and converts it into normalized float samples, accepting only mono
 * 16-bit PCM at the caller's sample rate. Read first checks the RIFF/WAVE header. It then walks
 * the chunk list, keeping the last fmt and data chunks seen, checks the format and converts the
 * bytes. FourCc reads every header and chunk identifier, and each failure surfaces as a
 * BeaconAudioException whose code names the check that failed.
 */
using System.Buffers.Binary;
using System.Text;

namespace XivAccess.Audio;

internal static class Pcm16MonoWave {
    internal static float[] Read(string path, int expectedSampleRate) {
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath)) {
            throw new BeaconAudioException("tone.missing", $"beacon tone is missing: {fullPath}");
        }

        // Anything thrown here other than BeaconAudioException is rewrapped below with code
        // tone.read. That includes I/O errors, EndOfStreamException from short reads and
        // OverflowException from checked arithmetic.
        try {
            using var stream = File.OpenRead(fullPath);
            using var reader = new BinaryReader(stream, Encoding.ASCII, false);
            if (FourCc(reader) != "RIFF") {
                throw new BeaconAudioException("tone.riff", $"{fullPath} has no RIFF header");
            }

            var riffLength = reader.ReadUInt32();
            if (FourCc(reader) != "WAVE") {
                throw new BeaconAudioException("tone.wave", $"{fullPath} is not a WAVE file");
            }

            // The RIFF length counts the bytes after the 8-byte RIFF id and length, so it can be
            // at most the file length minus 8. Smaller values are accepted, and the chunk walk
            // still runs to the end of the file.
            if (riffLength > stream.Length - 8) {
                throw new BeaconAudioException(
                    "tone.riff_length",
                    $"{fullPath} RIFF length {riffLength} exceeds file length {stream.Length}");
            }

            WaveFormat? format = null;
            byte[]? data = null;
            // Loops only while a full 8-byte chunk header remains; a trailing fragment shorter
            // than 8 bytes is ignored.
            while (stream.Position <= stream.Length - 8) {
                var chunkId = FourCc(reader);
                var chunkLength = reader.ReadUInt32();
                // checked makes a position overflow throw OverflowException instead of wrapping,
                // and the outer catch reports it as tone.read.
                var nextPosition = checked(stream.Position + chunkLength);
                if (nextPosition > stream.Length) {
                    throw new BeaconAudioException(
                        "tone.chunk_length",
                        $"{fullPath} chunk {chunkId} ends at {nextPosition}, beyond file length {stream.Length}");
                }

                if (chunkId == "fmt ") {
                    if (chunkLength < 16) {
                        throw new BeaconAudioException("tone.fmt_length", $"{fullPath} fmt chunk is only {chunkLength} bytes");
                    }

                    // Reads the first 16 bytes of fmt in field order: tag, channels, rate, byte
                    // rate, block align, bits. The checked context makes the uint-to-int casts
                    // throw for values above int.MaxValue. Extra fmt bytes are skipped by the seek
                    // at the end of the loop, and a later fmt chunk replaces an earlier one.
                    format = checked(new WaveFormat(
                        reader.ReadUInt16(),
                        reader.ReadUInt16(),
                        (int)reader.ReadUInt32(),
                        (int)reader.ReadUInt32(),
                        reader.ReadUInt16(),
                        reader.ReadUInt16()));
                } else if (chunkId == "data") {
                    // ReadBytes takes an int count, so larger chunks are rejected before the cast.
                    if (chunkLength > int.MaxValue) {
                        throw new BeaconAudioException("tone.data_length", $"{fullPath} data chunk is too large: {chunkLength}");
                    }

                    data = reader.ReadBytes((int)chunkLength);
                    if (data.Length != chunkLength) {
                        throw new EndOfStreamException($"expected {chunkLength} data bytes, read {data.Length}");
                    }
                }

                // Chunks are padded to even lengths, so an odd 5-byte chunk advances 6 to skip the
                // pad byte. Seeking from nextPosition also skips unknown chunks and any unread
                // tail of a known one.
                stream.Position = nextPosition + (chunkLength & 1);
            }

            if (format == null) {
                throw new BeaconAudioException("tone.fmt_missing", $"{fullPath} contains no fmt chunk");
            }

            if (data == null || data.Length == 0) {
                throw new BeaconAudioException("tone.data_missing", $"{fullPath} contains no audio samples");
            }

            var waveFormat = format.Value;
            // For expectedSampleRate 48000, a file passes with tag 1, one channel, 48000 Hz, 16
            // bits, block align 2 and byte rate 96000. Stereo or 44100 Hz fails with tone.format.
            if (waveFormat.FormatTag != 1
                || waveFormat.Channels != 1
                || waveFormat.SampleRate != expectedSampleRate
                || waveFormat.BitsPerSample != 16
                || waveFormat.BlockAlign != 2
                || waveFormat.ByteRate != expectedSampleRate * 2) {
                throw new BeaconAudioException(
                    "tone.format",
                    $"{fullPath} expected mono {expectedSampleRate} Hz 16-bit PCM; actual " +
                        $"format={waveFormat.FormatTag}, channels={waveFormat.Channels}, rate={waveFormat.SampleRate}, " +
                        $"bits={waveFormat.BitsPerSample}, blockAlign={waveFormat.BlockAlign}, byteRate={waveFormat.ByteRate}");
            }

            // Each sample takes two bytes, so an odd byte count would leave a partial sample.
            if ((data.Length & 1) != 0) {
                throw new BeaconAudioException("tone.data_alignment", $"{fullPath} has an odd PCM data length of {data.Length}");
            }

            var samples = new float[data.Length / 2];
            for (var i = 0; i < samples.Length; i++) {
                // Dividing by 32768 maps samples into [-1, 1): bytes 00 80 give -32768 and -1.0,
                // while bytes FF 7F give 32767 and about 0.99997.
                samples[i] = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(i * 2, 2)) / 32768f;
            }

            return samples;
        } catch (BeaconAudioException) {
            throw;
        } catch (Exception ex) {
            throw new BeaconAudioException("tone.read", $"could not read {fullPath}: {ex.GetType().Name}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Throws EndOfStreamException when fewer than four bytes remain, so a truncated file never
    /// yields a short identifier.
    /// </summary>
    private static string FourCc(BinaryReader reader) {
        var bytes = reader.ReadBytes(4);
        if (bytes.Length != 4) {
            throw new EndOfStreamException("incomplete four-character chunk id");
        }

        return Encoding.ASCII.GetString(bytes);
    }

    private readonly record struct WaveFormat(
        ushort FormatTag,
        ushort Channels,
        int SampleRate,
        int ByteRate,
        ushort BlockAlign,
        ushort BitsPerSample);
}
