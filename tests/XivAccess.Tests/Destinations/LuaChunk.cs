/*
 * Builds Lua 5.1 binary chunks from Function records for the quest script tests. Script wraps the
 * given bodies in a loader that fetches the class table as a global and stores each closure in it
 * under its name. A main function then creates and calls that loader. Write serialises main and
 * its children depth-first after a fixed header. The encoders pack instruction fields into one
 * 32-bit word with the opcode in the low six bits.
 */
using System.Text;

namespace XivAccess.Tests.Destinations;

/// <summary>Writes Lua 5.1 bytecode chunks by hand, in the layout quest scripts use: one loader storing functions into a class table.</summary>
internal static class LuaChunk
{
    public sealed record Function(byte Params, byte MaxStack, uint[] Code, object[] Constants, Function[] Children);

    /// <summary>
    /// A sits at bit 6, C at bit 14 and B at bit 23, so C is stored below B despite the argument
    /// order; ABC(GetTable, 2, 0, 256) gives 6 | 2&lt;&lt;6 | 256&lt;&lt;14.
    /// </summary>
    public static uint ABC(int op, int a, int b, int c) => (uint)op | (uint)a << 6 | (uint)c << 14 | (uint)b << 23;

    /// <summary>
    /// Bx occupies the bits that B and C share, from bit 14 up, as one unsigned field.
    /// </summary>
    public static uint ABx(int op, int a, int bx) => (uint)op | (uint)a << 6 | (uint)bx << 14;

    /// <summary>
    /// A signed jump offset is added to a fixed bias so it fits the unsigned Bx field; AsBx(Jmp, 0,
    /// 1) stores 131072.
    /// </summary>
    public static uint AsBx(int op, int a, int sbx) => ABx(op, a, sbx + 131071);

    public const int Move = 0, LoadK = 1, LoadBool = 2, GetGlobal = 5, GetTable = 6, SetTable = 9, Self = 11, Eq = 23,
        Jmp = 22, Call = 28, Return = 30, Closure = 36;

    /// <summary>A chunk whose single loader stores each named function into class table <paramref name="className"/>.</summary>
    public static byte[] Script(string className, params (string Name, Function Body)[] functions)
    {
        // Register 0 holds the class table; each pass loads a name into register 1, makes closure
        // i in register 2 and stores table[name] = closure, and closure i is child i because
        // Children keeps the same order.
        var code = new List<uint> { ABx(GetGlobal, 0, 0) };
        var constants = new List<object> { className };
        for (var i = 0; i < functions.Length; i++)
        {
            constants.Add(functions[i].Name);
            // After the Add, Count - 1 is the new constant's index, so function i's name is
            // constant i + 1.
            code.Add(ABx(LoadK, 1, constants.Count - 1));
            code.Add(ABx(Closure, 2, i));
            code.Add(ABC(SetTable, 0, 1, 2));
        }
        code.Add(ABC(Return, 0, 1, 0));
        var loader = new Function(0, 3, code.ToArray(), constants.ToArray(), functions.Select(f => f.Body).ToArray());
        // Call with B = 1 and C = 1 passes no arguments and keeps no results; main only runs the
        // loader.
        var main = new Function(0, 2, [ABx(Closure, 0, 0), ABC(Call, 0, 1, 1), ABC(Return, 0, 1, 0)], [], [loader]);
        var bytes = new List<byte> { 0x1b, 0x4c, 0x75, 0x61, 0x51, 0x00, 0x01, 0x04, 0x04, 0x04, 0x08, 0x00 };
        Write(bytes, main);
        return bytes.ToArray();
    }

    private static void Write(List<byte> bytes, Function f)
    {
        Int(bytes, 0); // no source name
        // Line-defined and last-line fields, both zero.
        Int(bytes, 0);
        Int(bytes, 0);
        // No upvalues, the parameter count, no vararg flag, then the stack size.
        bytes.AddRange([0, f.Params, 0, f.MaxStack]);
        Int(bytes, f.Code.Length);
        foreach (var word in f.Code)
            Int(bytes, (int)word);
        Int(bytes, f.Constants.Length);
        foreach (var constant in f.Constants)
        {
            // Only bool, double and string constants are written, each after its type tag, so
            // numbers must be passed as doubles such as 1.0.
            switch (constant)
            {
                case bool flag:
                    bytes.AddRange([1, (byte)(flag ? 1 : 0)]);
                    break;
                case double number:
                    bytes.Add(3);
                    bytes.AddRange(BitConverter.GetBytes(number));
                    break;
                case string text:
                    bytes.Add(4);
                    var utf8 = Encoding.UTF8.GetBytes(text);
                    // The length includes the trailing zero byte added below.
                    Int(bytes, utf8.Length + 1);
                    bytes.AddRange(utf8);
                    bytes.Add(0);
                    break;
            }
        }
        // Children follow the constants, in the order that Closure instructions index them.
        Int(bytes, f.Children.Length);
        foreach (var child in f.Children)
            Write(bytes, child);
        Int(bytes, 0); // line info stripped
        Int(bytes, 0); // no locals
        Int(bytes, 0); // no upvalue names
    }

    /// <summary>
    /// Four bytes in the machine's byte order.
    /// </summary>
    private static void Int(List<byte> bytes, int value) => bytes.AddRange(BitConverter.GetBytes(value));
}
