/*
 * Stores prepared navmeshes on local disk and loads them back, with one directory per schema,
 * stamp and root. TryStore builds the whole file in memory and writes it to a new randomly named
 * file: a header (magic, schema, stamp, root, whole-zone flag, XZ bounds), the triangle count, the
 * omitted and box bounds, the doors, the unknown asset names, then a length-prefixed Detour mesh
 * set, then a SHA-256 digest of everything before it. TryLoad scans that directory twice. A cheap
 * header pass filters and ranks the files, then full reads check the digest and parse each one
 * until one succeeds. Each Read helper must consume fields in exactly the order its Write
 * counterpart emits them, and a layout change needs a new Schema, which also moves the cache to a
 * new directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using DotRecast.Core;
using DotRecast.Detour;
using DotRecast.Detour.Io;

namespace XivAccess.World;

// Versioned, checksum-protected NavMesh cache that stores serialized NavMesh bytes; invalid files are ignored.
internal static class ArchiveMeshCache
{
    /// <summary>
    /// Magic and Schema lead every file, and Schema is also hashed into the directory name.
    /// MaxBytes caps both the file and the nav block, MaxEntries caps every array count,
    /// MaxStringBytes caps each UTF-8 string, and DigestLength is the SHA-256 size.
    /// </summary>
    private const int Magic = 0x5849414D, Schema = 6, MaxBytes = 128 * 1024 * 1024, MaxEntries = 10_000, MaxStringBytes = 2048, DigestLength = 32;

    /// <summary>
    /// With fullZone set, only whole-zone files qualify; otherwise a bounded file must hold both
    /// start and goal inside its margin. Files that fail are reported and skipped, and the method
    /// returns true with prepared set only after a complete, verified parse.
    /// </summary>
    public static bool TryLoad(string stamp, string root, bool fullZone, Vector3 start, Vector3 goal,
        (float X0, float X1, float Z0, float Z1) requested, Action<string> report, out PreparedArchive? prepared)
    {
        prepared = null;
        try
        {
            var directory = CacheDirectory(stamp, root); if (!Directory.Exists(directory)) return false;
            var files = new List<(string Path, float Divergence, bool Full, float Area)>();
            foreach (var path in Directory.EnumerateFiles(directory, "*.mesh"))
            {
                try
                {
                    var info = new FileInfo(path); if (info.Length < 96 || info.Length > MaxBytes) continue;
                    using var stream = File.OpenRead(path); using var reader = new BinaryReader(stream, Encoding.UTF8);
                    // The first pass trusts the header without checking the digest, because it
                    // only ranks files; the second pass checks everything again.
                    if (reader.ReadInt32() != Magic || reader.ReadInt32() != Schema || ReadString(reader) != stamp || ReadString(reader) != root) continue;
                    bool full = reader.ReadBoolean();
                    float x0 = reader.ReadSingle(), x1 = reader.ReadSingle(), z0 = reader.ReadSingle(), z1 = reader.ReadSingle();
                    if (!float.IsFinite(x0) || !float.IsFinite(x1) || !float.IsFinite(z0) || !float.IsFinite(z1) || x0 >= x1 || z0 >= z1
                        || (fullZone && !full) || (!full && (!Inside(start, x0, x1, z0, z1) || !Inside(goal, x0, x1, z0, z1)))) continue;
                    // Divergence sums how far the requested area sticks out past the file on each
                    // side. For requested 0..100 by 0..100 and a file covering 10..90 by 0..120,
                    // it is 10+10+0+0 = 20, and a file larger than the request costs nothing.
                    float divergence = MathF.Max(0, x0 - requested.X0) + MathF.Max(0, requested.X1 - x1)
                        + MathF.Max(0, z0 - requested.Z0) + MathF.Max(0, requested.Z1 - z1);
                    files.Add((path, divergence, full, (x1 - x0) * (z1 - z0)));
                }
                catch (Exception ex) { report($"[archive cache] ignored unreadable mesh {Path.GetFileName(path)}: {ex.GetType().Name}"); }
            }
            // Try exact, then the most relevant near match, smallest first. Ordinal path order makes ties reproducible.
            foreach (var candidate in files.OrderBy(entry => entry.Divergence).ThenBy(entry => entry.Full)
                         .ThenBy(entry => entry.Area).ThenBy(entry => entry.Path, StringComparer.Ordinal))
            {
                // Because false sorts before true, bounded meshes come before whole-zone ones at
                // equal divergence. loaded is set only as the last step of the try, and every
                // failed check moves on to the next candidate.
                PreparedArchive? loaded;
                try
                {
                    var path = candidate.Path;
                    // The size is checked again because this pass reads the whole file into
                    // memory.
                    var info = new FileInfo(path); if (info.Length < 96 || info.Length > MaxBytes) continue;
                    // The last DigestLength bytes are the stored digest; the minimum size check
                    // keeps bodyLength positive.
                    var data = File.ReadAllBytes(path); int bodyLength = data.Length - DigestLength;
                    if (!SHA256.HashData(data.AsSpan(0, bodyLength)).AsSpan().SequenceEqual(data.AsSpan(bodyLength)))
                    { report($"[archive cache] ignored corrupt mesh {Path.GetFileName(path)}"); continue; }
                    // The stream covers only the body, so the digest is never parsed as data and
                    // the nav length check below measures the bytes left before it.
                    using var body = new MemoryStream(data, 0, bodyLength, false); using var reader = new BinaryReader(body, Encoding.UTF8, true);
                    if (reader.ReadInt32() != Magic || reader.ReadInt32() != Schema || ReadString(reader) != stamp || ReadString(reader) != root) continue;
                    bool full = reader.ReadBoolean();
                    float x0 = reader.ReadSingle(), x1 = reader.ReadSingle(), z0 = reader.ReadSingle(), z1 = reader.ReadSingle();
                    if (!float.IsFinite(x0) || !float.IsFinite(x1) || !float.IsFinite(z0) || !float.IsFinite(z1) || x0 >= x1 || z0 >= z1
                        || (fullZone && !full) || (!full && (!Inside(start, x0, x1, z0, z1) || !Inside(goal, x0, x1, z0, z1)))) continue;
                    int triangles=reader.ReadInt32(); if(triangles<=0||triangles>20_000_000) continue;
                    // These sections come in the same order TryStore writes them. The helpers
                    // throw on bad counts or lengths, nonfinite vectors, reversed bounds or a
                    // non-invertible trigger matrix, and the catch turns that into a skip.
                    var omitted=ReadBounds(reader);var boxes=ReadBounds(reader);var doors=ReadDoors(reader);var unknown=ReadStrings(reader);
                    // The nav block must fill the rest of the body exactly, so a file with
                    // trailing bytes is rejected.
                    int navLength = reader.ReadInt32(); if (navLength <= 0 || navLength > MaxBytes || navLength != body.Length - body.Position) continue;
                    using var navStream = new MemoryStream(reader.ReadBytes(navLength), false); using var navReader = new BinaryReader(navStream);
                    var mesh = new DtMeshSetReader().Read(navReader);
                    // The mesh must report a positive tile capacity, and the reader must have used
                    // up every nav byte.
                    if (mesh.GetMaxTiles() <= 0 || navStream.Position != navStream.Length) continue;
                    loaded = new PreparedArchive(root, full, x0, x1, z0, z1, mesh, omitted, boxes, doors, unknown, triangles);
                }
                catch (Exception ex)
                { report($"[archive cache] ignored unreadable mesh {Path.GetFileName(candidate.Path)}: {ex.GetType().Name}"); continue; }
                // This is reached only when the try finished and assigned loaded.
                prepared = loaded;
                report($"[archive cache] loaded {root} {(loaded.FullZone ? "whole-zone" : "bounded")} mesh from disk");
                return true;
            }
        }
        catch (Exception ex) { report($"[archive cache] could not inspect {root}: {ex.GetType().Name}"); }
        // False covers three cases: no directory, no candidate survived, or the directory could
        // not be listed.
        return false;
    }

    /// <summary>
    /// The file is assembled in memory first, so a format or size failure leaves nothing on disk.
    /// Each call adds a new GUID-named file and never removes older ones, so a directory can
    /// collect several meshes, which TryLoad ranks. Errors are reported, not thrown.
    /// </summary>
    public static void TryStore(string stamp, PreparedArchive prepared, Action<string> report)
    {
        try
        {
            var timer=Stopwatch.StartNew();
            using var body = new MemoryStream();
            using (var writer = new BinaryWriter(body, Encoding.UTF8, true))
            {
                writer.Write(Magic); writer.Write(Schema); WriteString(writer, stamp); WriteString(writer, prepared.Root);
                writer.Write(prepared.FullZone); writer.Write(prepared.MinX); writer.Write(prepared.MaxX); writer.Write(prepared.MinZ); writer.Write(prepared.MaxZ);
                writer.Write(prepared.Triangles);
                WriteBounds(writer,prepared.Omitted);WriteBounds(writer,prepared.Boxes);WriteDoors(writer,prepared.Doors);WriteStrings(writer,prepared.Unknown);
                using var navStream = new MemoryStream();
                using (var navWriter = new BinaryWriter(navStream, Encoding.UTF8, true))
                    new DtMeshSetWriter().Write(navWriter, prepared.Mesh, RcByteOrder.LITTLE_ENDIAN, false);
                // The nav bytes must fit under MaxBytes together with the header written so far,
                // their 4-byte length prefix and the digest. If they don't, the method returns
                // without writing or reporting anything.
                if (navStream.Length <= 0 || navStream.Length > MaxBytes - body.Length - DigestLength - 4) return;
                // This length prefix is what TryLoad compares against the bytes remaining before
                // the digest.
                writer.Write((int)navStream.Length); navStream.WriteTo(body);
            }
            // GetBuffer can be longer than the stream, so only the first byteCount bytes are
            // hashed.
            var data = body.GetBuffer(); int byteCount = (int)body.Length;
            var digest = SHA256.HashData(data.AsSpan(0, byteCount));
            string directory = CacheDirectory(stamp, prepared.Root); Directory.CreateDirectory(directory);
            // CreateNew with a fresh GUID name never overwrites an existing file.
            using (var output = new FileStream(Path.Combine(directory, $"{Guid.NewGuid():N}.mesh"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { body.Position = 0; body.CopyTo(output); output.Write(digest); output.Flush(true); }
            report($"[archive cache] saved {prepared.Root} {(prepared.FullZone ? "whole-zone" : "bounded")} mesh: {body.Length + DigestLength} bytes in {timer.Elapsed.TotalMilliseconds:F0} ms");
        }
        catch (Exception ex) { report($"[archive cache] could not save {prepared.Root}: {ex.GetType().Name}"); }
    }

    /// <summary>
    /// The directory is named by the hex SHA-256 of "Schema|stamp|root" under local app data. An
    /// empty app-data path throws, and both public callers catch that.
    /// </summary>
    private static string CacheDirectory(string stamp, string root)
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (appData.Length == 0) throw new DirectoryNotFoundException("Local application data is unavailable");
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Schema}|{stamp}|{root}")));
        return Path.Combine(appData, "XivAccess", "archive-mesh", key);
    }

    /// <summary>
    /// Each edge has a 20-unit margin: for x0=0 and x1=100, X must lie in 20..80. A box narrower
    /// than 40 units accepts no point, and non-finite coordinates are rejected.
    /// </summary>
    private static bool Inside(Vector3 point, float x0, float x1, float z0, float z1) =>
        float.IsFinite(point.X) && float.IsFinite(point.Z) && point.X >= x0 + 20f && point.X <= x1 - 20f && point.Z >= z0 + 20f && point.Z <= z1 - 20f;

    /// <summary>
    /// A string is written as an int32 byte count followed by UTF-8 bytes. Anything over
    /// MaxStringBytes throws, which aborts the whole store.
    /// </summary>
    private static void WriteString(BinaryWriter writer, string value)
    { byte[] bytes = Encoding.UTF8.GetBytes(value); if (bytes.Length > MaxStringBytes) throw new InvalidDataException("Archive cache string is too long"); writer.Write(bytes.Length); writer.Write(bytes); }
    /// <summary>
    /// A negative or oversized length, or fewer bytes than declared, is an error rather than a
    /// shorter string.
    /// </summary>
    private static string ReadString(BinaryReader reader)
    { int length = reader.ReadInt32(); if (length < 0 || length > MaxStringBytes) throw new InvalidDataException("Archive cache string length is invalid"); byte[] bytes = reader.ReadBytes(length); if (bytes.Length != length) throw new EndOfStreamException(); return Encoding.UTF8.GetString(bytes); }
    private static void WriteVector(BinaryWriter writer, Vector3 point)
    { writer.Write(point.X); writer.Write(point.Y); writer.Write(point.Z); }
    /// <summary>
    /// The three floats are read in X, Y, Z order, and NaN or infinity throws.
    /// </summary>
    private static Vector3 ReadVector(BinaryReader reader)
    { var value=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()); if(!float.IsFinite(value.X)||!float.IsFinite(value.Y)||!float.IsFinite(value.Z))throw new InvalidDataException("Archive cache vector is nonfinite");return value; }
    /// <summary>
    /// Each bound is written as its source string, then min, then max.
    /// </summary>
    private static void WriteBounds(BinaryWriter writer,(string Source,Vector3 Min,Vector3 Max)[] bounds)
    { if(bounds.Length>MaxEntries)throw new InvalidDataException("Archive cache has too many bounds");writer.Write(bounds.Length);foreach(var bound in bounds){WriteString(writer,bound.Source);WriteVector(writer,bound.Min);WriteVector(writer,bound.Max);} }
    /// <summary>
    /// A min above max on any axis rejects the whole file.
    /// </summary>
    private static (string Source,Vector3 Min,Vector3 Max)[] ReadBounds(BinaryReader reader)
    { int count=ReadCount(reader);var result=new(string,Vector3,Vector3)[count];for(int i=0;i<count;i++){string source=ReadString(reader);var min=ReadVector(reader);var max=ReadVector(reader);if(min.X>max.X||min.Y>max.Y||min.Z>max.Z)throw new InvalidDataException("Archive cache bounds are reversed");result[i]=(source,min,max);}return result; }
    /// <summary>
    /// A door is written as its instance id, min, max and a flag; the 16 matrix floats follow only
    /// when the flag is true.
    /// </summary>
    private static void WriteDoors(BinaryWriter writer,ArchiveDoor[] doors)
    { if(doors.Length>MaxEntries)throw new InvalidDataException("Archive cache has too many doors");writer.Write(doors.Length);foreach(var door in doors){writer.Write(door.RootInstanceId);WriteVector(writer,door.Min);WriteVector(writer,door.Max);writer.Write(door.TriggerWorld.HasValue);if(door.TriggerWorld is {} m)WriteMatrix(writer,m);} }
    /// <summary>
    /// The flag decides whether a matrix is read, so it must mirror WriteDoors exactly, or every
    /// later field shifts.
    /// </summary>
    private static ArchiveDoor[] ReadDoors(BinaryReader reader)
    { int count=ReadCount(reader);var result=new ArchiveDoor[count];for(int i=0;i<count;i++){uint instance=reader.ReadUInt32();var min=ReadVector(reader);var max=ReadVector(reader);if(min.X>max.X||min.Y>max.Y||min.Z>max.Z)throw new InvalidDataException("Archive cache door bounds are reversed");result[i]=new(instance,min,max){TriggerWorld=reader.ReadBoolean()?ReadMatrix(reader):null};} return result; }
    /// <summary>
    /// The floats are written row by row, M11 through M44, which matches the argument order of the
    /// Matrix4x4 constructor in ReadMatrix.
    /// </summary>
    private static void WriteMatrix(BinaryWriter writer,Matrix4x4 value)
    { foreach(float item in new[]{value.M11,value.M12,value.M13,value.M14,value.M21,value.M22,value.M23,value.M24,value.M31,value.M32,value.M33,value.M34,value.M41,value.M42,value.M43,value.M44})writer.Write(item); }
    /// <summary>
    /// A non-invertible trigger matrix is treated as corrupt data.
    /// </summary>
    private static Matrix4x4 ReadMatrix(BinaryReader reader)
    { var value=new Matrix4x4(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());if(!Matrix4x4.Invert(value,out _))throw new InvalidDataException("Archive cache door trigger is invalid");return value; }
    /// <summary>
    /// Unknown asset names use the same count limit as the bounds and doors.
    /// </summary>
    private static void WriteStrings(BinaryWriter writer,string[] values)
    { if(values.Length>MaxEntries)throw new InvalidDataException("Archive cache has too many unknown assets");writer.Write(values.Length);foreach(var value in values)WriteString(writer,value); }
    private static string[] ReadStrings(BinaryReader reader)
    { int count=ReadCount(reader);var result=new string[count];for(int i=0;i<count;i++)result[i]=ReadString(reader);return result; }
    /// <summary>
    /// This shared count check, 0..MaxEntries, keeps a bad count from causing a huge array
    /// allocation before any element is read.
    /// </summary>
    private static int ReadCount(BinaryReader reader)
    { int count=reader.ReadInt32();if(count<0||count>MaxEntries)throw new InvalidDataException("Archive cache entry count is invalid");return count; }
}

/// <summary>A prepared navmesh as the cache keeps it, with the archive facts the planner needs beside it.</summary>
internal sealed record PreparedArchive(string Root, bool FullZone, float MinX, float MaxX, float MinZ, float MaxZ,
    DtNavMesh Mesh, (string Source, Vector3 Min, Vector3 Max)[] Omitted, (string Source, Vector3 Min, Vector3 Max)[] Boxes,
    ArchiveDoor[] Doors, string[] Unknown, int Triangles);
