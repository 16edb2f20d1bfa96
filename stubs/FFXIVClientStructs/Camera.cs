// Stand-in for the game's camera (FFXIVClientStructs: CameraManager, Camera and its scene camera):
// the player's own camera, with its zoom mode, position and view matrix, in native memory the host
// points with CameraManager.Aim.
using System.Numerics;
using System.Runtime.InteropServices;

namespace FFXIVClientStructs.FFXIV.Client.Game
{
    public enum CameraZoomMode
    {
        FirstPerson,
        ThirdPerson,
    }

    /// <summary>The camera as a scene node: where it is and its view matrix (world to camera).</summary>
    public partial struct SceneCamera
    {
        public Vector3 Position;
        public Matrix4x4 ViewMatrix;
    }

    public partial struct CameraBase
    {
        public SceneCamera SceneCamera;
    }

    public partial struct Camera
    {
        public CameraBase CameraBase;
        public CameraZoomMode ZoomMode;
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.Control
{
    /// <summary>The game's cameras: the player's own (<see cref="Camera"/>) and whichever is active.</summary>
    public unsafe partial struct CameraManager
    {
        private static CameraManager* instance;

        public Camera* Camera;
        public Camera* ActiveCamera;

        /// <summary>Null until the host has aimed the camera.</summary>
        public static CameraManager* Instance() => instance;

        public Camera* GetActiveCamera() => ActiveCamera;

        /// <summary>Puts the player's camera, active, at <paramref name="position"/> looking along <paramref name="forward"/>.</summary>
        public static void Aim(Vector3 position, Vector3 forward, CameraZoomMode mode)
        {
            if (instance == null)
            {
                instance = (CameraManager*)NativeMemory.AllocZeroed((nuint)sizeof(CameraManager));
                instance->Camera = (Camera*)NativeMemory.AllocZeroed((nuint)sizeof(Camera));
                instance->ActiveCamera = instance->Camera;
            }
            var camera = instance->Camera;
            camera->ZoomMode = mode;
            camera->CameraBase.SceneCamera.Position = position;
            camera->CameraBase.SceneCamera.ViewMatrix = Matrix4x4.CreateLookAt(position, position + forward, Vector3.UnitY);
        }
    }
}
