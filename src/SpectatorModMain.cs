/*
 * Adds a spectator view through MelonLoader: a short tap of the B button (or the K key) swaps the
 * headset camera for a new camera and then steps through the entries of _players, one per further
 * tap. OnUpdate reads input every frame, then starts, cycles or stops spectating, and while active
 * updates the camera, the HUD transform and the noise texture, in that order. The camera, HUD
 * objects, noise texture and pixel buffer are shared fields, built by StartSpectating and released
 * by StopSpectating, which also re-enables the main camera if it was on. Settings are
 * MelonPreferences entries edited from a BoneMenu page that saves each change at once.
 */
using MelonLoader;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using UnityEngine;
using System.Collections.Generic;

namespace SpectatorMod
{
    public partial class SpectatorModMain : MelonMod
    {
        /// <summary>
        /// True only between a StartSpectating that found at least one player and the next
        /// StopSpectating; OnUpdate drives the camera and HUD only while it is set.
        /// </summary>
        private bool _isSpectating = false;

        /// <summary>
        /// Static, so the menu callbacks and every update read the same saved values;
        /// SetupPreferences must run before SetupBoneMenu reads their .Value.
        /// </summary>
        public static MelonPreferences_Category PrefCategory;
        public static MelonPreferences_Entry<ControllerSide> PrefController;
        public static MelonPreferences_Entry<bool> PrefIsEnabled;
        public static MelonPreferences_Entry<bool> PrefNoiseEffect;
        public static MelonPreferences_Entry<float> PrefHeadForward;
        public static MelonPreferences_Entry<float> PrefHeadUp;
        public static MelonPreferences_Entry<float> PrefNoiseAlpha;

        /// <summary>
        /// Both makes OnUpdate read the B button and thumbstick on either hand.
        /// </summary>
        public enum ControllerSide
        {
            Left,
            Right,
            Both
        }

        private Camera _specCamera;
        private Camera _mainCamera;
        /// <summary>
        /// Holds the main camera's enabled state from before spectating, so StopSpectating puts it
        /// back as it was rather than forcing it on.
        /// </summary>
        private bool _mainCamWasEnabled = true;

        /// <summary>
        /// Longest press, in seconds, that still counts as a tap. Pressed at 10.00 and released at
        /// 10.30 gives 0.30 and activates; released at 10.50 gives 0.50 and does nothing.
        /// </summary>
        private const float MAX_HOLD_TIME = 0.40f;
        /// <summary>
        /// -1 means no press is being timed; it is set on press and reset to -1 on every release.
        /// </summary>
        private float _buttonPressTime = -1f;
        private bool _isButtonHeld = false;

        private List<TrackedPlayer> _players = new List<TrackedPlayer>();
        private int _currentPlayerIndex = 0;

        private GameObject _hudRoot;
        private MeshRenderer _noiseRenderer;
        private Texture2D _noiseTex;
        private Color32[] _noisePixels;
        private const int NOISE_SIZE = 64;
        /// <summary>
        /// Counts frames so the noise is redrawn on every third spectating frame only.
        /// </summary>
        private int _noiseCounter = 0;
        private Mesh _quadMesh;
        private Shader _hudShader;

        private TrackedPlayer _currentPlayer;

        private class TrackedPlayer
        {
            public Transform HeadBone;
            public string Name;
        }

        public override void OnInitializeMelon()
        {
            LoggerInstance.Msg("Spectator Mod v2.5.5 Initialized!");

            // Any level load ends spectating, so its state does not carry into the new scene.
            Hooking.OnLevelLoaded += OnLevelLoaded;

            SetupPreferences();
            SetupBoneMenu();
        }

        private void SetupPreferences()
        {
            PrefCategory = MelonPreferences.CreateCategory("SpectatorMod", "Spectator Mod");
            PrefIsEnabled = PrefCategory.CreateEntry("IsEnabled", true, "Enable Mod");
            PrefController = PrefCategory.CreateEntry("ControllerSide", ControllerSide.Left, "Controller Side");
            PrefNoiseEffect = PrefCategory.CreateEntry("NoiseEffect", true, "Noise Effect");
            PrefNoiseAlpha = PrefCategory.CreateEntry("NoiseAlpha", 0.16f, "Noise Alpha");
            PrefHeadForward = PrefCategory.CreateEntry("HeadForward", 0.14f, "Camera Forward Offset");
            PrefHeadUp = PrefCategory.CreateEntry("HeadUp", 0.10f, "Camera Up Offset");
        }

        private void SetupBoneMenu()
        {
            Page spectatorPage = Page.Root.CreatePage("Spectator Mod", Color.white);

            // Each callback writes the entry and saves the file straight away; turning the mod off
            // while spectating also restores the normal view.
            spectatorPage.CreateBool("Mod Enabled", Color.green, PrefIsEnabled.Value, val =>
            {
                PrefIsEnabled.Value = val;
                PrefCategory.SaveToFile(); 
                if (!val && _isSpectating) StopSpectating();
            });

            spectatorPage.CreateEnum("Controller Side", Color.white, PrefController.Value, val =>
            {
                // BoneMenu passes the choice back as a plain Enum, so it is cast back to
                // ControllerSide.
                PrefController.Value = (ControllerSide)val;
                PrefCategory.SaveToFile();
            });

            spectatorPage.CreateBool("Noise Effect", Color.cyan, PrefNoiseEffect.Value, val =>
            {
                PrefNoiseEffect.Value = val;
                PrefCategory.SaveToFile();
                ApplyNoiseVisibility();
            });

            // Slider steps by 0.02 between 0.02 and 0.6; the new alpha is applied to a live HUD at
            // once.
            spectatorPage.CreateFloat("Noise Alpha", Color.white, PrefNoiseAlpha.Value, 0.02f, 0.02f, 0.6f, val =>
            {
                PrefNoiseAlpha.Value = val;
                PrefCategory.SaveToFile();
                ApplyNoiseAlpha();
            });

            // The two camera offsets step by 0.01 between 0 and 0.4.
            spectatorPage.CreateFloat("Camera Forward", Color.white, PrefHeadForward.Value, 0.01f, 0.0f, 0.4f, val =>
            {
                PrefHeadForward.Value = val;
                PrefCategory.SaveToFile();
            });

            spectatorPage.CreateFloat("Camera Up", Color.white, PrefHeadUp.Value, 0.01f, 0.0f, 0.4f, val =>
            {
                PrefHeadUp.Value = val;
                PrefCategory.SaveToFile();
            });
        }

        private void OnLevelLoaded(LevelInfo info) => StopSpectating();

        public override void OnUpdate()
        {
            // Nothing runs, input included, while the mod is off or no rig exists.
            if (!PrefIsEnabled.Value) return;
            if (Player.RigManager == null) return;

            bool activate = false;
            bool forceStop = false;

            // Any exception while reading the controllers is swallowed, so the keyboard checks
            // below still run that frame.
            try
            {
                BaseController leftCtrl = Player.LeftController;
                BaseController rightCtrl = Player.RightController;

                bool checkLeft = PrefController.Value == ControllerSide.Left || PrefController.Value == ControllerSide.Both;
                bool checkRight = PrefController.Value == ControllerSide.Right || PrefController.Value == ControllerSide.Both;

                bool leftPressed = checkLeft && leftCtrl != null && leftCtrl.GetBButtonDown();
                bool rightPressed = checkRight && rightCtrl != null && rightCtrl.GetBButtonDown();
                bool leftHeld = checkLeft && leftCtrl != null && leftCtrl.GetBButton();
                bool rightHeld = checkRight && rightCtrl != null && rightCtrl.GetBButton();

                bool anyPressed = leftPressed || rightPressed;
                bool anyHeld = leftHeld || rightHeld;

                // A tap is timed from the frame the button goes down to the frame no checked
                // button is held; a second press while one is already being timed is ignored.
                if (anyPressed && !_isButtonHeld)
                {
                    _buttonPressTime = Time.time;
                    _isButtonHeld = true;
                }
                else if (!anyHeld && _isButtonHeld)
                {
                    _isButtonHeld = false;
                    float heldDuration = Time.time - _buttonPressTime;

                    // The time must be positive, so a release with no recorded press never
                    // activates.
                    if (heldDuration <= MAX_HOLD_TIME && _buttonPressTime > 0)
                    {
                        activate = true;
                    }
                    _buttonPressTime = -1f;
                }

                // Check Left Thumbstick
                if (checkLeft && leftCtrl != null && leftCtrl.GetThumbStickAxis().magnitude > 0.2f) forceStop = true;

                // Check Right Thumbstick
                if (checkRight && rightCtrl != null && rightCtrl.GetThumbStickAxis().magnitude > 0.2f) forceStop = true;
            }
            catch
            {
            }

            // Keyboard Fallback (K) & WASD
            if (Input.GetKeyDown(KeyCode.K)) activate = true;
            // Holding W, A, S or D, like pushing a checked thumbstick past 0.2, ends spectating; a
            // K tap and a move in the same frame start and then at once stop.
            if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.D)) forceStop = true;

            // The first tap starts spectating; later taps move to the next player.
            if (activate)
            {
                if (!_isSpectating) StartSpectating();
                else CycleTarget();
            }

            if (_isSpectating)
            {
                // A stop request wins over updating, so the camera and HUD are not moved on the
                // frame they are torn down.
                if (forceStop) StopSpectating();
                else
                {
                    UpdateCameraPosition();
                    UpdateHudTransform();
                    UpdateRecNoise();
                }
            }
        }

        /// <summary>
        /// RefreshPlayers runs first; with no players it returns before any camera or HUD is made
        /// and _isSpectating stays false.
        /// </summary>
        private void StartSpectating()
        {
            RefreshPlayers();
            if (_players.Count == 0) return;

            _isSpectating = true;
            _currentPlayerIndex = 0;

            // The order matters: CreateHud parents the HUD to _specCamera and returns early if it
            // is null.
            SetupCamera();
            AttachToCurrentPlayer();
            CreateHud();
        }

        private void StopSpectating()
        {
            _isSpectating = false;
            _currentPlayer = null;

            DestroyHud();

            // The camera GameObject is destroyed so SetupCamera builds a fresh one next time.
            if (_specCamera != null) { Object.Destroy(_specCamera.gameObject); _specCamera = null; }

            if (_mainCamera != null)
            {
                _mainCamera.enabled = _mainCamWasEnabled;
                _mainCamera = null;
            }
        }

        private void CycleTarget()
        {
            // The list is rebuilt on each tap, so the same index may now point at a different
            // player; an empty list ends spectating.
            RefreshPlayers();
            if (_players.Count == 0) { StopSpectating(); return; }

            _currentPlayerIndex += 1;
            // Wraps around: with three players, index 2 plus one is 3, which resets to 0.
            if (_currentPlayerIndex >= _players.Count) _currentPlayerIndex = 0;

            AttachToCurrentPlayer();
        }

        private void SetupCamera()
        {
            // Reuses an existing spectator camera rather than making a second one.
            if (_specCamera != null) return;
            GameObject camObj = new GameObject("SpectatorCamera_VR");
            _specCamera = camObj.AddComponent<Camera>();

            if (Camera.main != null)
            {
                _mainCamera = Camera.main;
                _mainCamWasEnabled = _mainCamera.enabled;
                // Copies the main camera's settings, then disables the main camera so only the
                // spectator camera shows; with no main camera the view falls back to a 90 degree
                // field of view.
                _specCamera.CopyFrom(Camera.main);
                _mainCamera.enabled = false;
            }
            else
            {
                _specCamera.fieldOfView = 90f;
            }

            // A near plane of 0.05 stays below the HUD's 0.15 distance, so the HUD quad is not
            // clipped.
            _specCamera.nearClipPlane = 0.05f;
            _specCamera.targetTexture = null;
            // A depth of 100 draws after cameras of lower depth, and a null target texture sends
            // the image to the screen.
            _specCamera.depth = 100f;
            _specCamera.enabled = true;

            // Each setting is wrapped on its own so a failure on one does not stop the other or
            // abort setup.
            try { _specCamera.stereoTargetEye = StereoTargetEyeMask.Both; } catch { }
            try { _specCamera.clearFlags = CameraClearFlags.Skybox; } catch { }
        }

        private void AttachToCurrentPlayer()
        {
            // Guards against an index left out of range by a shrunken list.
            if (_players.Count == 0 || _currentPlayerIndex >= _players.Count) return;
            _currentPlayer = _players[_currentPlayerIndex];
        }

        private void CreateHud()
        {
            // Returns if a HUD already exists or no camera was made.
            if (_hudRoot != null || _specCamera == null) return;
            EnsureHudAssets();

            _hudRoot = new GameObject("SpectatorHUD");
            _hudRoot.transform.SetParent(_specCamera.transform, false);
            _hudRoot.transform.localPosition = new Vector3(0f, 0f, 0.15f);
            _hudRoot.transform.localRotation = Quaternion.identity;
            _hudRoot.transform.localScale = Vector3.one;

            _noiseTex = CreateNoiseTexture();
            _noiseRenderer = MakeQuad(Vector3.zero, new Vector2(1f, 1f), _noiseTex, new Color(1f, 1f, 1f, PrefNoiseAlpha.Value)).GetComponent<MeshRenderer>();
            // Queue 4000 is Unity's overlay range, so the noise draws after scene geometry and
            // transparent objects.
            if (_noiseRenderer != null && _noiseRenderer.sharedMaterial != null) _noiseRenderer.sharedMaterial.renderQueue = 4000;

            ApplyNoiseVisibility();
        }

        private void UpdateHudTransform()
        {
            if (_hudRoot == null || _specCamera == null) return;

            // Keep the HUD centered in front of the spectator camera.
            _hudRoot.transform.localPosition = new Vector3(0f, 0f, 0.15f);
            _hudRoot.transform.localRotation = Quaternion.identity;

            // At 0.15 in front of the camera the visible height is 2 times 0.15 times tan(fov/2),
            // which is 0.3 times tan(fov/2); scaling the unit quad by it fills the view
            // vertically. At 90 degrees, tan 45 is 1 and the scale is 0.3.
            float hudScale = 0.3f * Mathf.Tan(_specCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            _hudRoot.transform.localScale = new Vector3(hudScale, hudScale, 1f);

            // The quad's width is stretched by the aspect so it fills the view horizontally too;
            // the floor of 0.1 keeps it from collapsing to zero width.
            float aspect = Mathf.Max(0.1f, _specCamera.aspect);
            if (_noiseRenderer != null)
            {
                _noiseRenderer.transform.localPosition = Vector3.zero;
                // This replaces the size MakeQuad set, every frame, so field of view or aspect
                // changes are followed.
                _noiseRenderer.transform.localScale = new Vector3(aspect, 1f, 1f);
            }
        }

        private void EnsureHudAssets()
        {
            // The quad and shader are built once and kept across HUD rebuilds.
            if (_quadMesh == null)
            {
                _quadMesh = new Mesh();
                _quadMesh.name = "SpectatorQuad";
                _quadMesh.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f),
                    new Vector3( 0.5f, -0.5f, 0f),
                    new Vector3(-0.5f,  0.5f, 0f),
                    new Vector3( 0.5f,  0.5f, 0f)
                };
                _quadMesh.uv = new[]
                {
                    new Vector2(0f, 0f),
                    new Vector2(1f, 0f),
                    new Vector2(0f, 1f),
                    new Vector2(1f, 1f)
                };
                // The winding makes the front face point toward the camera, which looks down local
                // +z.
                _quadMesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                _quadMesh.RecalculateNormals();
                _quadMesh.RecalculateBounds();
            }

            // The first shader found in this order is used; if none exists MakeQuad adds no
            // material and the later sharedMaterial null checks skip.
            if (_hudShader == null) _hudShader = FindShader("Unlit/Transparent", "Sprites/Default", "Unlit/Color", "Standard");
        }

        /// <summary>
        /// Tries each name in turn and returns the first shader Shader.Find returns, or null once
        /// the list runs out.
        /// </summary>
        private static Shader FindShader(params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                Shader s = Shader.Find(names[i]);
                if (s != null) return s;
            }
            return null;
        }

        private GameObject MakeQuad(Vector3 localPos, Vector2 size, Texture tex, Color color)
        {
            var go = new GameObject("Noise");
            // _hudRoot must already exist, so this is only called from CreateHud.
            go.transform.SetParent(_hudRoot.transform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = new Vector3(size.x, size.y, 1f);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _quadMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            if (_hudShader != null)
            {
                // A new material for each quad, so alpha changes affect only this HUD; DestroyHud
                // frees it.
                var mat = new Material(_hudShader);
                if (tex != null) mat.mainTexture = tex;
                mat.color = color;
                mat.renderQueue = 4000;
                mr.sharedMaterial = mat;
            }
            return go;
        }

        private Texture2D CreateNoiseTexture()
        {
            var tex = new Texture2D(NOISE_SIZE, NOISE_SIZE, TextureFormat.RGBA32, false);
            // Point filtering keeps each noise pixel a hard-edged square instead of blurring them
            // together.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            _noisePixels = new Color32[NOISE_SIZE * NOISE_SIZE];
            RandomizeNoise();
            tex.SetPixels32(_noisePixels);
            tex.Apply(false);
            return tex;
        }

        private void RandomizeNoise()
        {
            // Does nothing once DestroyHud has nulled the buffer.
            if (_noisePixels == null) return;
            for (int i = 0; i < _noisePixels.Length; i++)
            {
                // Grey noise: one random value goes into red, green and blue with full alpha; the
                // material colour sets the visible strength.
                byte v = (byte)Random.Range(0, 255);
                _noisePixels[i] = new Color32(v, v, v, 255);
            }
        }

        private void UpdateRecNoise()
        {
            if (_noiseTex == null || _noiseRenderer == null) return;

            _noiseCounter++;
            // Counter runs 1, 2, 3; on reaching 3 it resets and the texture is redrawn.
            if (_noiseCounter < 3) return;
            _noiseCounter = 0;

            RandomizeNoise();
            _noiseTex.SetPixels32(_noisePixels);
            // Apply uploads the changed pixels to the GPU; without it the new values would not
            // show.
            _noiseTex.Apply(false);
        }

        private void ApplyNoiseVisibility()
        {
            if (_noiseRenderer != null) _noiseRenderer.enabled = PrefNoiseEffect.Value;
        }

        /// <summary>
        /// Only alpha is changed, so the material's tint stays as it was.
        /// </summary>
        private void ApplyNoiseAlpha()
        {
            if (_noiseRenderer == null || _noiseRenderer.sharedMaterial == null) return;
            Color c = _noiseRenderer.sharedMaterial.color;
            c.a = PrefNoiseAlpha.Value;
            _noiseRenderer.sharedMaterial.color = c;
        }

        private void DestroyHud()
        {
            // The texture and the material are destroyed on their own, because destroying the HUD
            // object does not free assets made with new.
            if (_noiseTex != null) { Object.Destroy(_noiseTex); _noiseTex = null; }
            // The material is reached through the renderer, so this must run before the HUD object
            // is destroyed and _noiseRenderer cleared.
            if (_noiseRenderer != null && _noiseRenderer.sharedMaterial != null) Object.Destroy(_noiseRenderer.sharedMaterial);

            if (_hudRoot != null) { Object.Destroy(_hudRoot); _hudRoot = null; }
            _noiseRenderer = null;
            _noisePixels = null;
        }
    }
}
