// Stand-in for the game's scene camera (not the game's code): raises onSceneCameraPreCull once a frame,
// after LateUpdate, where the engine would cull and render.
using UnityEngine;

namespace RoR2
{
    public class SceneCamera : MonoBehaviour
    {
        public delegate void SceneCameraDelegate(SceneCamera sceneCamera);
        public static event SceneCameraDelegate onSceneCameraPreCull;
        public static event SceneCameraDelegate onSceneCameraPreRender;
        public static event SceneCameraDelegate onSceneCameraPostRender;

        Camera camera_;
        public Camera camera => camera_ ? camera_ : camera_ = GetComponent<Camera>();

        void OnEnable() => Engine.EndOfFrame += Render;
        void OnDisable() => Engine.EndOfFrame -= Render;

        void Render()
        {
            if (!this || !isActiveAndEnabled || !camera || !camera.enabled) return;
            onSceneCameraPreCull?.Invoke(this);
            onSceneCameraPreRender?.Invoke(this);
            onSceneCameraPostRender?.Invoke(this);
        }
    }
}
