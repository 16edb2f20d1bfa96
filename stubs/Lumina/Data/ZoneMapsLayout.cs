// Stand-in for Lumina's layout, scene, model and collision file types (the game data reader): each parses
// FileResource.Data in LoadFile. Layouts (LGB1), shared groups (SGB1) and scenes share the record layout
// the plugin's own layout reader checks: a group header of a layer table, each layer record naming its
// instance table, each instance record of at least 48 bytes (asset type, instance id, name offset,
// translation, rotation, scale), followed by a made-up payload per object type:
//   background     +0x30 asset path offset, +0x34 collision asset path offset, +0x38 collider type
//                  (0 none, 1 mesh, 2 analytic), +0x3C material words, +0x4C analytic record offset,
//                  +0x50 active-at-load byte
//   shared group   +0x30 asset path offset, +0x34 initial door state, +0x38 override table offset, +0x3C override count
//   collision box  +0x30 shape (low four bits), +0x36 active-by-default byte, +0x3C material words, +0x50 mesh path offset
//   exit range     +0x30 trigger shape, +0x34 enabled byte, +0x38 exit type, +0x3C territory (u16),
//                  +0x40 destination instance, +0x44 return instance
//   event NPC / event object   +0x30 base id
// String offsets are relative to the record holding them. A model (MdlFile) is six floats, its bounding
// box's minimum and maximum; the collision files (PCB) keep only their bytes.
using System.Buffers.Binary;
using System.Text;
using Lumina.Data.Parsing.Layer;
using static Lumina.Data.Parsing.Layer.LayerCommon;

namespace Lumina.Data.Parsing.Common
{
    public partial struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public partial struct Transformation
    {
        public Vector3 Translation;
        public Vector3 Rotation;
        public Vector3 Scale;
    }
}

namespace Lumina.Data.Parsing.Layer
{
    using Lumina.Data.Parsing.Common;

    public enum LayerEntryType : uint
    {
        None = 0,
        BG = 1,
        SharedGroup = 6,
        EventNPC = 8,
        PopRange = 40,
        ExitRange = 41,
        EventObject = 45,
        CollisionBox = 57,
        DoorRange = 81,
    }

    public enum DoorState : int
    {
        Auto = 1,
        Open = 2,
        Closed = 3,
    }

    public enum ExitType : int
    {
        ZoneLine = 1,
    }

    public enum TriggerBoxShape : int
    {
        Box = 1,
        Sphere = 2,
        Cylinder = 3,
    }

    public enum ModelCollisionType : int
    {
        None = 0,
        Replace = 1,
        Box = 2,
    }

    public enum LayerSetReferencedType : int
    {
        All = 0,
        Include = 1,
        Exclude = 2,
    }

    /// <summary>One layer group of a shared group file.</summary>
    public partial class LayerGroup
    {
        public uint LayerGroupId;
        public LayerCommon.Layer[] Layers = [];
    }

    /// <summary>The layer types and their instance objects.</summary>
    public static partial class LayerCommon
    {
        public partial class LayerSetReferencedList
        {
            public LayerSetReferencedType ReferencedType;
        }

        public partial class Layer
        {
            public uint LayerId;
            public ushort FestivalID;
            public ushort FestivalPhaseID;
            public InstanceObject[] InstanceObjects = [];
            public LayerSetReferencedList LayerSetReferencedList = new();
        }

        public partial class InstanceObject
        {
            public LayerEntryType AssetType;
            public uint InstanceId;
            public string Name = string.Empty;
            public Transformation Transform;
            public object? Object;
        }

        public partial class BGInstanceObject
        {
            public string AssetPath = string.Empty;
            public string CollisionAssetPath = string.Empty;
            public ModelCollisionType CollisionType;
        }

        public partial class SharedGroupInstanceObject
        {
            public string AssetPath = string.Empty;
            public DoorState InitialDoorState;
        }

        public partial class CollisionBoxInstanceObject
        {
            public int Shape;
        }

        public partial class TriggerBoxInstanceObject
        {
            public TriggerBoxShape TriggerBoxShape;
            public byte Enabled;
        }

        public partial class ExitRangeInstanceObject
        {
            public TriggerBoxInstanceObject ParentData = new();
            public ExitType ExitType;
            public ushort TerritoryType;
            public uint DestInstanceId;
            public uint ReturnInstanceId;
        }

        public partial class GameInstanceObject
        {
            public uint BaseId;
        }

        public partial class NPCInstanceObject
        {
            public GameInstanceObject ParentData = new();
        }

        public partial class ENPCInstanceObject
        {
            public NPCInstanceObject ParentData = new();
        }

        public partial class EventInstanceObject
        {
            public GameInstanceObject ParentData = new();
        }

        /// <summary>Reads the group header at <paramref name="group"/>: its layer table and every layer's instances.</summary>
        internal static Layer[] ReadGroup(byte[] data, int group)
        {
            var table = group + I32(data, group + 8);
            var count = I32(data, group + 12);
            if (count < 0 || table < 0 || table > data.Length - 4L * count)
                throw new InvalidDataException("layer table leaves the file");
            var layers = new Layer[count];
            for (var i = 0; i < count; i++)
            {
                var record = table + I32(data, table + 4 * i);
                Require(data, record, 36);
                var set = record + I32(data, record + 20);
                Require(data, set, 12);
                var layer = new Layer
                {
                    LayerId = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(record)),
                    FestivalID = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(record + 24)),
                    FestivalPhaseID = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(record + 26)),
                    LayerSetReferencedList = new LayerSetReferencedList { ReferencedType = (LayerSetReferencedType)I32(data, set) },
                };
                var objects = record + I32(data, record + 8);
                var instanceCount = I32(data, record + 12);
                if (instanceCount < 0 || objects < 0 || objects > data.Length - 4L * instanceCount)
                    throw new InvalidDataException("instance table leaves the file");
                layer.InstanceObjects = new InstanceObject[instanceCount];
                for (var k = 0; k < instanceCount; k++)
                    layer.InstanceObjects[k] = ReadInstance(data, objects + I32(data, objects + 4 * k));
                layers[i] = layer;
            }
            return layers;
        }

        private static InstanceObject ReadInstance(byte[] data, int at)
        {
            Require(data, at, 48);
            var instance = new InstanceObject
            {
                AssetType = (LayerEntryType)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at)),
                InstanceId = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 4)),
                Name = Text(data, at, I32(data, at + 8)),
                Transform = new Transformation { Translation = V3(data, at + 12), Rotation = V3(data, at + 24), Scale = V3(data, at + 36) },
            };
            switch (instance.AssetType)
            {
                case LayerEntryType.BG:
                    Require(data, at, 0x3C);
                    instance.Object = new BGInstanceObject
                    {
                        AssetPath = Text(data, at, I32(data, at + 0x30)),
                        CollisionAssetPath = Text(data, at, I32(data, at + 0x34)),
                        CollisionType = (ModelCollisionType)I32(data, at + 0x38),
                    };
                    break;
                case LayerEntryType.SharedGroup:
                    Require(data, at, 0x38);
                    instance.Object = new SharedGroupInstanceObject
                    {
                        AssetPath = Text(data, at, I32(data, at + 0x30)),
                        InitialDoorState = (DoorState)I32(data, at + 0x34),
                    };
                    break;
                case LayerEntryType.CollisionBox:
                    Require(data, at, 0x34);
                    instance.Object = new CollisionBoxInstanceObject { Shape = I32(data, at + 0x30) & 0x0F };
                    break;
                case LayerEntryType.ExitRange:
                    Require(data, at, 0x48);
                    instance.Object = new ExitRangeInstanceObject
                    {
                        ParentData = new TriggerBoxInstanceObject { TriggerBoxShape = (TriggerBoxShape)I32(data, at + 0x30), Enabled = data[at + 0x34] },
                        ExitType = (ExitType)I32(data, at + 0x38),
                        TerritoryType = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 0x3C)),
                        DestInstanceId = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 0x40)),
                        ReturnInstanceId = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 0x44)),
                    };
                    break;
                case LayerEntryType.EventNPC:
                    Require(data, at, 0x34);
                    instance.Object = new ENPCInstanceObject { ParentData = new NPCInstanceObject { ParentData = new GameInstanceObject { BaseId = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 0x30)) } } };
                    break;
                case LayerEntryType.EventObject:
                    Require(data, at, 0x34);
                    instance.Object = new EventInstanceObject { ParentData = new GameInstanceObject { BaseId = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 0x30)) } };
                    break;
            }
            return instance;
        }

        private static void Require(byte[] data, long at, long length)
        {
            if (at < 0 || length < 0 || at > data.Length - length)
                throw new InvalidDataException($"layout read at 0x{at:X} leaves the file");
        }

        private static int I32(byte[] data, int at)
        {
            Require(data, at, 4);
            return BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
        }

        private static Vector3 V3(byte[] data, int at) => new(
            BitConverter.Int32BitsToSingle(I32(data, at)),
            BitConverter.Int32BitsToSingle(I32(data, at + 4)),
            BitConverter.Int32BitsToSingle(I32(data, at + 8)));

        private static string Text(byte[] data, int record, int relative)
        {
            var at = (long)record + relative;
            if (relative <= 0 || at >= data.Length)
                return string.Empty;
            var end = Array.IndexOf(data, (byte)0, (int)at);
            if (end < 0)
                throw new InvalidDataException("layout string is not terminated");
            return Encoding.UTF8.GetString(data, (int)at, end - (int)at);
        }
    }
}

namespace Lumina.Data.Files
{
    /// <summary>A layout file: its one group of layers starts at byte 20.</summary>
    public partial class LgbFile : FileResource
    {
        public Layer[] Layers { get; set; } = [];

        public override void LoadFile()
        {
            if (Data.Length < 36 || Encoding.ASCII.GetString(Data, 0, 4) != "LGB1")
                throw new InvalidDataException("not an LGB1 layout");
            Layers = ReadGroup(Data, 20);
        }
    }

    /// <summary>A shared group: its scene section at byte 20 names the layer groups.</summary>
    public partial class SgbFile : FileResource
    {
        public LayerGroup[] LayerGroups { get; private set; } = [];

        public override void LoadFile()
        {
            if (Data.Length < 84 || Encoding.ASCII.GetString(Data, 0, 4) != "SGB1")
                throw new InvalidDataException("not an SGB1 shared group");
            var offset = BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(20));
            var count = BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(24));
            if (count < 0 || count > Data.Length / 16)
                throw new InvalidDataException("shared group's layer group count is invalid");
            LayerGroups = new LayerGroup[count];
            for (var i = 0; i < count; i++)
                LayerGroups[i] = new LayerGroup { LayerGroupId = (uint)i, Layers = ReadGroup(Data, 20 + offset + 16 * i) };
        }
    }

    /// <summary>A model; the stand-in keeps its bounding box.</summary>
    public partial class MdlFile : FileResource
    {
        public partial class BoundingBox
        {
            public float[] Min = [];
            public float[] Max = [];
        }

        public BoundingBox BoundingBoxes { get; private set; } = new();

        public override void LoadFile()
        {
            if (Data.Length < 24)
                return;
            BoundingBoxes = new BoundingBox
            {
                Min = [BitConverter.ToSingle(Data, 0), BitConverter.ToSingle(Data, 4), BitConverter.ToSingle(Data, 8)],
                Max = [BitConverter.ToSingle(Data, 12), BitConverter.ToSingle(Data, 16), BitConverter.ToSingle(Data, 20)],
            };
        }
    }
}

namespace Lumina.Data.Files.Pcb
{
    /// <summary>A territory's terrain list (collision/list.pcb); the plugin reads its bytes itself.</summary>
    public partial class PcbListFile : FileResource
    {
    }

    /// <summary>A collision mesh (.pcb); the plugin reads its bytes itself.</summary>
    public partial class PcbResourceFile : FileResource
    {
    }
}
