/*
 * Pairs a tile input with its hash bytes and renders the hash as lowercase hex.
 */
using System;

namespace XivAccess.World;

internal readonly record struct TileKey(TileInput Input, byte[] Hash)
{
    public static readonly TileKey NoInput = new(TileInput.None, []);

    public string Hex => Convert.ToHexString(Hash).ToLowerInvariant();
}
