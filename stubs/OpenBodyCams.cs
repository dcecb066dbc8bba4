// Stand-in for the OpenBodyCams mod (Zaggy1024.OpenBodyCams): body cams that film a player's view or a transform into a RenderTexture.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace OpenBodyCams.API
{
    public static class BodyCam
    {
        /// <summary>
        /// Adds a body cam to the object. The stand-in has no monitors, so the display renderer, its material index
        /// and the map renderer are accepted and not used.
        /// </summary>
        public static BodyCamComponent CreateBodyCam(GameObject objectToAttachComponentTo, Renderer? displayedOnRenderer,
            int displayMaterialIndex, ManualCameraRenderer? mapRendererToSyncTo = null)
        {
            return objectToAttachComponentTo.AddComponent<BodyCamComponent>();
        }

        /// <summary>False while the round's "Bodycam" ship upgrade exists and has not been bought and placed.</summary>
        public static bool BodyCamsAreAvailable
        {
            get
            {
                StartOfRound round = StartOfRound.Instance;
                if (round == null || round.unlockablesList == null)
                {
                    return true;
                }

                foreach (UnlockableItem item in round.unlockablesList.unlockables)
                {
                    if (item.unlockableName == "Bodycam")
                    {
                        return item.hasBeenUnlockedByPlayer;
                    }
                }

                return true;
            }
        }
    }
}

namespace OpenBodyCams
{
    public class BodyCamComponent : MonoBehaviour
    {
        private static readonly List<BodyCamComponent> AllBodyCams = new List<BodyCamComponent>();
        private static bool _gameStartSetupFinished;

        private Camera _camera;
        private Light nightVisionLight;
        internal Material MonitorOnMaterial;

        private PlayerControllerB _targetPlayer;
        private Transform _targetTransform;
        private Vector2Int _resolution = new Vector2Int(160, 120);

        /// <summary>Fired with each new render texture; the previous one is left alone.</summary>
        public event Action<RenderTexture> OnRenderTextureCreated;

        /// <summary>Keeps the camera on even when no monitor shows it.</summary>
        public bool ForceEnableCamera { get; set; }

        /// <summary>Frames per second; 0 renders every frame.</summary>
        public float Framerate { get; set; }

        /// <summary>Size of the render texture; every new value makes a new texture.</summary>
        public Vector2Int Resolution
        {
            get => _resolution;
            set
            {
                _resolution = value;
                if (_camera != null)
                {
                    CreateRenderTexture();
                }
            }
        }

        /// <summary>True unless the body cam is enabled and has a live target to film.</summary>
        public bool IsBlanked => _camera == null || !isActiveAndEnabled || !HasLiveTarget;

        private bool HasLiveTarget => _targetPlayer != null ? _targetPlayer.isPlayerControlled : _targetTransform != null;

        public static BodyCamComponent[] GetAllBodyCams()
        {
            return AllBodyCams.ToArray();
        }

        internal static bool HasFinishedGameStartSetup()
        {
            return _gameStartSetupFinished;
        }

        /// <summary>Host-side: the stand-in game marks OpenBodyCams' per-game setup finished (or not yet) here.</summary>
        internal static void StandInSetGameStartSetupFinished(bool finished)
        {
            _gameStartSetupFinished = finished;
        }

        public Camera GetCamera()
        {
            return _camera;
        }

        public void SetTargetToPlayer(PlayerControllerB player)
        {
            _targetPlayer = player;
            _targetTransform = null;
        }

        public void SetTargetToTransform(Transform transform)
        {
            _targetPlayer = null;
            _targetTransform = transform;
        }

        public void SetTargetToNone()
        {
            _targetPlayer = null;
            _targetTransform = null;
        }

        /// <summary>Moves the camera over to its new target straight away.</summary>
        public void StartTargetTransition()
        {
            MoveToTarget();
        }

        private void Awake()
        {
            // A body cam made before the round's setup is not set up, and removes itself.
            if (!HasFinishedGameStartSetup())
            {
                Destroy(this);
                return;
            }

            var cameraObject = new GameObject("BodyCam");
            cameraObject.transform.SetParent(transform, false);
            _camera = cameraObject.AddComponent<Camera>();
            _camera.cullingMask = OwnCullingMask() & ~LayerMask.GetMask("Ignore Raycast", "UI", "HelmetVisor");
            _camera.nearClipPlane = 0.01f;
            _camera.fieldOfView = 65f;

            var lightObject = new GameObject("NightVision");
            lightObject.transform.SetParent(cameraObject.transform, false);
            nightVisionLight = lightObject.AddComponent<Light>();
            nightVisionLight.intensity = 1f;

            MonitorOnMaterial = new Material("BodyCamMaterial");

            AllBodyCams.Add(this);
            CreateRenderTexture();
        }

        private void LateUpdate()
        {
            if (_camera == null)
            {
                return;
            }

            _camera.enabled = ForceEnableCamera && !IsBlanked;
            MoveToTarget();
        }

        private void OnDestroy()
        {
            AllBodyCams.Remove(this);
            if (_camera != null)
            {
                Destroy(_camera.gameObject);
            }
        }

        /// <summary>The mask of the local player's gameplay camera, the one the body cam's view is based on.</summary>
        private static int OwnCullingMask()
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB local = round != null ? round.localPlayerController : null;
            return local != null && local.gameplayCamera != null ? local.gameplayCamera.cullingMask : ~0;
        }

        private void CreateRenderTexture()
        {
            var texture = new RenderTexture(_resolution.x, _resolution.y, 24) { name = "BodyCamTexture" };
            _camera.targetTexture = texture;
            OnRenderTextureCreated?.Invoke(texture);
        }

        /// <summary>A player target is seen from their own eyes; a transform target from its position and rotation.</summary>
        private void MoveToTarget()
        {
            if (_camera == null)
            {
                return;
            }

            Transform target = _targetTransform;
            if (_targetPlayer != null && _targetPlayer.gameplayCamera != null)
            {
                target = _targetPlayer.gameplayCamera.transform;
            }

            if (target == null)
            {
                return;
            }

            _camera.transform.position = target.position;
            _camera.transform.rotation = target.rotation;
        }
    }
}
