// Stand-in for Lumina's layout files (LgbFile and its layer and instance records), which the zone-maps
// part owns: only the members the zone exits, warp passages and territory network read, kept apart so
// the lead can fold them into the owner's file. The stand-in game builds a layout as objects and sets
// it on the file (the owner's LoadFile reads the bytes).
using Lumina.Data.Parsing.Common;
using Lumina.Data.Parsing.Layer;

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

    /// <summary>An instance's placement: where it stands, its Euler rotation in radians and its scale.</summary>
    public partial struct Transformation
    {
        public Vector3 Translation;
        public Vector3 Rotation;
        public Vector3 Scale;
    }
}

namespace Lumina.Data.Parsing.Layer
{
    public enum LayerEntryType
    {
        EventObject = 45,
        PopRange = 40,
        ExitRange = 43,
        EventNPC = 8,
        DoorRange = 81,
    }

    public enum TriggerBoxShape
    {
        Box = 1,
        Sphere = 2,
        Cylinder = 3,
    }

    public enum ExitType
    {
        ZoneLine = 1,
    }

    /// <summary>The records of a layout file.</summary>
    public static partial class LayerCommon
    {
        /// <summary>What an instance is; each kind of record carries its own data.</summary>
        public partial interface IInstanceObject
        {
        }

        public partial class InstanceObject
        {
            public LayerEntryType AssetType { get; set; }

            public uint InstanceId { get; set; }

            public Transformation Transform { get; set; }

            public IInstanceObject? Object { get; set; }
        }

        public partial class Layer
        {
            public uint LayerId { get; set; }

            public ushort FestivalID { get; set; }

            public InstanceObject[] InstanceObjects { get; set; } = [];
        }

        public partial class TriggerBoxInstanceObject
        {
            public TriggerBoxShape TriggerBoxShape { get; set; }

            public byte Enabled { get; set; }
        }

        /// <summary>A zone line: its trigger box, the territory it leads to, the instance it lands on and the one back.</summary>
        public partial class ExitRangeInstanceObject : IInstanceObject
        {
            public TriggerBoxInstanceObject ParentData { get; set; } = new();

            public ExitType ExitType { get; set; }

            public ushort TerritoryType { get; set; }

            public uint DestInstanceId { get; set; }

            public uint ReturnInstanceId { get; set; }
        }

        public partial class BaseInstanceObject
        {
            public uint BaseId { get; set; }
        }

        public partial class NPCInstanceObject
        {
            public BaseInstanceObject ParentData { get; set; } = new();
        }

        public partial class ENPCInstanceObject : IInstanceObject
        {
            public NPCInstanceObject ParentData { get; set; } = new();
        }

        public partial class EventInstanceObject : IInstanceObject
        {
            public BaseInstanceObject ParentData { get; set; } = new();
        }
    }
}

namespace Lumina.Data.Files
{
    /// <summary>A layout file: its layers of placed instances.</summary>
    public partial class LgbFile : FileResource
    {
        public LayerCommon.Layer[] Layers { get; set; } = [];
    }
}
