// Stand-in for the game's sound engine structures (FFXIVClientStructs: FFXIV.Client.Sound.SoundManager,
// the framework's pointer to it). The sound manager lives in native memory the host allocates with
// Create and hands to the framework; PlaySound keeps each sound it is asked to play (Played) and
// answers with a slot of its own memory, as the game does with a playing sound's slot. With no
// manager set up, Instance is null, as before the game's audio starts.
using System.Numerics;
using System.Runtime.InteropServices;
using InteropGenerator.Runtime;

namespace FFXIVClientStructs.FFXIV.Client.Sound
{
    /// <summary>The volume slider a sound plays under.</summary>
    public enum SoundVolumeCategory : byte
    {
        Master = 0,
        BackgroundMusic = 1,
        SoundEffects = 2,
        Voice = 3,
        System = 4,
        PositionalAmbience = 5,
        Performance = 6,
        Unknown = 255,
    }

    /// <summary>One sound the manager was asked to play.</summary>
    public sealed record PlayedSound(string Path, float Volume, Vector3 Position, uint SoundNumber, SoundVolumeCategory Category, bool Positional, nint Slot);

    [StructLayout(LayoutKind.Explicit, Size = 0x400)]
    public unsafe partial struct SoundManager
    {
        /// <summary>Non-zero while the game window is inactive.</summary>
        [FieldOffset(0x24C)] public byte WindowInactive;

        /// <summary>How many sounds have been started.</summary>
        [FieldOffset(0x300)] public int PlayedCount;

        private static readonly List<PlayedSound> played = new();

        /// <summary>Every sound started so far, in order, for the host to read.</summary>
        public static IReadOnlyList<PlayedSound> Played
        {
            get
            {
                lock (played)
                {
                    return played.ToArray();
                }
            }
        }

        public static SoundManager* Instance()
        {
            var framework = FFXIVClientStructs.FFXIV.Client.System.Framework.Framework.Instance();
            return framework == null ? null : framework->SoundManager;
        }

        /// <summary>Allocates a zeroed manager in native memory, for the host to hand to the framework.</summary>
        public static SoundManager* Create() => (SoundManager*)NativeMemory.AllocZeroed((nuint)sizeof(SoundManager));

        public void* PlaySound(CStringPointer path, float volume, int fadeIn, float x, float y, float z, float a7, int a8, uint soundNumber, bool a10,
            SoundVolumeCategory category, bool a12, int a13, bool a14, bool a15, bool positional, bool a17)
        {
            if (path.Value == null)
            {
                return null;
            }

            // A slot is a small block of native memory the sound keeps; the host may free it.
            var slot = NativeMemory.AllocZeroed(64);
            var text = Marshal.PtrToStringUTF8((nint)path.Value) ?? string.Empty;
            lock (played)
            {
                played.Add(new PlayedSound(text, volume, new Vector3(x, y, z), soundNumber, category, positional, (nint)slot));
            }

            PlayedCount++;
            return slot;
        }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.System.Framework
{
    /// <summary>The game's framework singleton; the host sets it up with <see cref="Set"/>.</summary>
    public unsafe partial struct Framework
    {
        public FFXIVClientStructs.FFXIV.Client.Sound.SoundManager* SoundManager;

        private static Framework* instance;

        public static Framework* Instance() => instance;

        /// <summary>Allocates the framework in native memory if needed and makes it the instance.</summary>
        public static Framework* Set(FFXIVClientStructs.FFXIV.Client.Sound.SoundManager* soundManager)
        {
            if (instance == null)
            {
                instance = (Framework*)NativeMemory.AllocZeroed((nuint)sizeof(Framework));
            }

            instance->SoundManager = soundManager;
            return instance;
        }
    }
}
