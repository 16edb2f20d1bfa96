// Stand-in for the interop string pointer (InteropGenerator.Runtime.CStringPointer) the sound calls
// take. Game UI narration keeps the same type (Ui.cs); where both are merged, this file goes.
namespace InteropGenerator.Runtime
{
    /// <summary>A pointer to a NUL-terminated byte string.</summary>
    public unsafe partial struct CStringPointer
    {
        public byte* Value;

        public CStringPointer(byte* value)
        {
            Value = value;
        }
    }
}
