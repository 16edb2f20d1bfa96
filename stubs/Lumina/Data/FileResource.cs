// Stand-in for Lumina's game files: a file is its bytes, which each file type reads in LoadFile.
namespace Lumina.Data
{
    /// <summary>One file of the game's archive.</summary>
    public partial class FileResource
    {
        public byte[] Data { get; set; } = [];

        /// <summary>Reads <see cref="Data"/> into the file type's members; the base type keeps only the bytes.</summary>
        public virtual void LoadFile()
        {
        }
    }
}

namespace Lumina
{
    /// <summary>The game's data: where its files are installed.</summary>
    public partial class GameData
    {
        public GameData(DirectoryInfo dataPath)
        {
            DataPath = dataPath;
        }

        /// <summary>The game's "sqpack" folder; its parent holds the version file.</summary>
        public DirectoryInfo DataPath { get; }
    }
}
