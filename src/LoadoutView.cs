/*
 * Drives the loadout screen. It binds named UI Toolkit elements, fills in skin tiles and saber
 * colour swatches, and broadcasts change events when the user picks something. It also renders a
 * live 3D character preview off-screen into a RenderTexture, which is shown as the background of
 * the preview area. OnEnable binds the elements and builds the hidden preview stage. OnDisable
 * undoes both. The public Update/Select methods only restyle the widgets and the preview, without
 * broadcasting, and do nothing while the view is unbound.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Core;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.PlayerSkinManagement;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.SettingsManagement;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The attribute guarantees Awake's GetComponent finds a UIDocument on the same GameObject.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    internal class LoadoutView : View<MetagameApplication>
    {
        const string k_PreviewAreaName = "preview-area";
        const string k_SkinLabelName = "skin-label";
        const string k_NameFieldName = "name-field";
        const string k_PreviousButtonName = "previous-button";
        const string k_NextButtonName = "next-button";
        const string k_SkinListName = "skin-list";
        const string k_SaberColorsName = "saber-colors";
        const string k_SaberHiltStepperName = "saber-hilt-stepper";
        const string k_SaberPreviewName = "saber-preview";
        const string k_TileClass = "ja-tile";
        const string k_TileSelectedClass = "ja-tile--selected";
        const string k_TileTexturedClass = "ja-tile--textured";
        const string k_SwatchClass = "ja-swatch";
        const string k_SwatchSelectedClass = "ja-swatch--selected";
        /// <summary>
        /// Indexed by saber colour number: BuildSwatches names swatch i after (SaberColor)i and
        /// styles it with entry i, so this order has to match the enum's integer values. The length
        /// has to equal the six-slot m_Swatches array.
        /// </summary>
        static readonly string[] s_SwatchColorClasses =
        {
            "ja-swatch--red",
            "ja-swatch--orange",
            "ja-swatch--yellow",
            "ja-swatch--green",
            "ja-swatch--blue",
            "ja-swatch--purple"
        };
        const string k_PreviewTextureName = "PlayerPreview";
        /// <summary>
        /// The camera and light both cull to 1 &lt;&lt; 30, and every transform of the spawned
        /// character is moved to this layer, so only the preview objects are lit and drawn.
        /// SaberPreviewStage receives the same layer.
        /// </summary>
        const int k_PreviewLayer = 30;
        const int k_PreviewDepthBits = 24;
        const float k_CameraFov = 34.0f;
        const float k_CameraNear = 0.1f;
        const float k_CameraFar = 20.0f;
        const float k_LightIntensity = 1.2f;
        const string k_AnimationSetAddress = "animations/humanoid";
        const int k_PreviewAnimation = 550;
        const int k_NoLockFrame = 0;
        /// <summary>
        /// Converts unscaledDeltaTime to whole milliseconds for Advance; for example, 0.0167 s
        /// becomes 16.7 and rounds to 17.
        /// </summary>
        const float k_MillisecondsPerSecond = 1000.0f;
        /// <summary>
        /// The camera sits 6 units along +x looking at the origin, and the character stands just
        /// below the origin turned 90 degrees about y.
        /// </summary>
        static readonly Vector3 s_CameraOffset = new Vector3(6.0f, 0.3f, 0.0f);
        static readonly Vector3 s_CharacterPosition = new Vector3(0.0f, -0.95f, 0.0f);
        static readonly Vector3 s_CharacterEuler = new Vector3(0.0f, 90.0f, 0.0f);
        static readonly Vector3 s_LightEuler = new Vector3(40.0f, -30.0f, 0.0f);
        UIDocument m_UIDocument;
        VisualElement m_PreviewArea;
        Label m_SkinLabel;
        TextField m_NameField;
        Button m_PreviousButton;
        Button m_NextButton;
        /// <summary>
        /// Keyed by skin name, so UpdateSkinInfo can toggle the selected class on the matching
        /// tile; rebuilt on every enable.
        /// </summary>
        readonly Dictionary<string, Button> m_SkinTiles = new Dictionary<string, Button>();
        readonly Button[] m_Swatches = new Button[6];
        Core.ChoiceStepper m_HiltStepper;
        VisualElement m_SaberPreviewArea;
        SaberPreviewStage m_SaberPreview;
        GameObject m_CharacterPrefab;
        GameObject m_PreviewStage;
        GameObject m_PreviewInstance;
        CharacterAnimationPlayer m_PreviewAnimation;
        Camera m_PreviewCamera;
        RenderTexture m_PreviewTexture;
        /// <summary>
        /// Stored even while unbound, so a skin chosen before enabling is restored in OnEnable
        /// instead of the PlayerData value.
        /// </summary>
        string m_SelectedSkinName;
        /// <summary>
        /// True only between a successful OnEnable and the next OnDisable; the public methods check
        /// it before touching any element.
        /// </summary>
        bool m_IsBound;

        void Awake()
        {
            m_UIDocument = GetComponent<UIDocument>();
        }

        void OnEnable()
        {
            var root = m_UIDocument.rootVisualElement;
            UIEmbeddedScreen.Apply(m_UIDocument);
            m_PreviewArea = root.Require<VisualElement>(k_PreviewAreaName, nameof(LoadoutView));
            m_SkinLabel = root.Require<Label>(k_SkinLabelName, nameof(LoadoutView));
            m_NameField = root.Require<TextField>(k_NameFieldName, nameof(LoadoutView));
            m_PreviousButton = root.Require<Button>(k_PreviousButtonName, nameof(LoadoutView));
            m_NextButton = root.Require<Button>(k_NextButtonName, nameof(LoadoutView));
            var skinList = root.Require<ScrollView>(k_SkinListName, nameof(LoadoutView));
            var saberColors = root.Require<VisualElement>(k_SaberColorsName, nameof(LoadoutView));
            m_HiltStepper = root.Require<Core.ChoiceStepper>(k_SaberHiltStepperName, nameof(LoadoutView));
            m_SaberPreviewArea = root.Require<VisualElement>(k_SaberPreviewName, nameof(LoadoutView));
            // Wiring continues only if AllFound reports every required element present. Otherwise
            // no callbacks are registered and OnDisable returns early because there is nothing to
            // undo.
            m_IsBound = UIQueryExtensions.AllFound(
                m_PreviewArea, m_SkinLabel, m_NameField, m_PreviousButton, m_NextButton,
                skinList, saberColors, m_HiltStepper, m_SaberPreviewArea);
            if (!m_IsBound)
            {
                return;
            }
            BuildSkinTiles(skinList);
            BuildSwatches(saberColors);
            m_PreviewArea.RegisterCallback<GeometryChangedEvent>(OnPreviewGeometryChanged);
            m_NameField.RegisterValueChangedCallback(OnNameChanged);
            m_PreviousButton.RegisterCallback<ClickEvent>(OnClickPrevious);
            m_NextButton.RegisterCallback<ClickEvent>(OnClickNext);
            m_HiltStepper.OnIndexChanged += OnHiltChanged;
            var clientSettings = ServiceLocator.Get<ClientSettings>();
            // Without a ClientSettings service, colour index 4 (the fifth swatch, styled
            // ja-swatch--blue) and hilt 0 are used.
            var savedColorIndex = clientSettings != null ? clientSettings.SaberColor : 4;
            var savedHiltIndex = SaberHilts.Normalize(clientSettings != null ? clientSettings.SaberHilt : 0);
            // SetValueWithoutNotify fills the saved name without firing OnNameChanged, so opening
            // the screen doesn't broadcast a rename.
            m_NameField.SetValueWithoutNotify(App.Model.PlayerData.PlayerName);
            var hiltNames = new string[SaberHilts.Count];
            for (var i = 0; i < hiltNames.Length; i++)
            {
                hiltNames[i] = SaberHilts.GetDisplayName(i);
            }

            // The stepper is given one display name per hilt index, with the saved hilt
            // preselected.
            m_HiltStepper.SetChoices(hiltNames, savedHiltIndex);
            UpdateSkinInfo(string.IsNullOrEmpty(m_SelectedSkinName) ? App.Model.PlayerData.CurrentSelectedSkinName : m_SelectedSkinName);
            // The stage and camera must exist before UpdatePreviewTexture, which returns at once
            // without a camera. If layout is not resolved yet, the texture is made later by the
            // GeometryChangedEvent callback.
            CreateStage();
            UpdatePreviewTexture();
            // Built after CreateStage because it is parented under the stage transform. The colour
            // and hilt are applied afterwards so that m_SaberPreview is already non-null when they
            // run.
            m_SaberPreview = new SaberPreviewStage(m_SaberPreviewArea, m_PreviewStage.transform, k_PreviewLayer);
            SelectSaberColor(savedColorIndex);
            SelectSaberHilt(savedHiltIndex);
        }

        void Update()
        {
            if (m_PreviewAnimation != null && m_PreviewAnimation.IsInitialized)
            {
                var deltaMilliseconds = Mathf.RoundToInt(Time.unscaledDeltaTime * k_MillisecondsPerSecond);
                m_PreviewAnimation.Advance(k_PreviewAnimation, k_PreviewAnimation, deltaMilliseconds,
                    1.0f, 1.0f, k_NoLockFrame);
            }

            // Null before binding and after OnDisable, hence the conditional call.
            m_SaberPreview?.Tick(Time.unscaledDeltaTime);
        }

        void OnDisable()
        {
            if (!m_IsBound)
            {
                return;
            }
            // Cleared first so that any later Select/Update call stops touching the elements that
            // are being released.
            m_IsBound = false;
            m_PreviewArea.UnregisterCallback<GeometryChangedEvent>(OnPreviewGeometryChanged);
            m_NameField.UnregisterValueChangedCallback(OnNameChanged);
            m_PreviousButton.UnregisterCallback<ClickEvent>(OnClickPrevious);
            m_NextButton.UnregisterCallback<ClickEvent>(OnClickNext);
            m_HiltStepper.OnIndexChanged -= OnHiltChanged;
            foreach (var tile in m_SkinTiles.Values)
            {
                tile.UnregisterCallback<ClickEvent>(OnClickSkinTile);
            }

            // The swatch buttons are not cleared from the array; the next BuildSwatches overwrites
            // all six slots.
            foreach (var swatch in m_Swatches)
            {
                swatch.UnregisterCallback<ClickEvent>(OnClickSwatch);
            }

            m_SkinTiles.Clear();
            m_SaberPreview?.Dispose();
            m_SaberPreview = null;
            // Destroys the stage hierarchy, which includes the camera, light and character, and
            // releases the render texture.
            DestroyStage();
        }

        /// <summary>
        /// Safe to call before the stage exists: the prefab is stored, and CreateStage's
        /// RefreshPreviewInstance instantiates it later.
        /// </summary>
        public void SetCharacterPrefab(GameObject prefab)
        {
            m_CharacterPrefab = prefab;
            if (m_PreviewStage != null)
            {
                RefreshPreviewInstance();
            }
        }

        public void UpdateSkinInfo(string skinName)
        {
            m_SelectedSkinName = skinName;
            if (!m_IsBound)
            {
                return;
            }
            // A null name shows an empty label, and since no tile key matches, every tile is
            // deselected.
            m_SkinLabel.text = skinName ?? string.Empty;
            foreach (var pair in m_SkinTiles)
            {
                pair.Value.EnableInClassList(k_TileSelectedClass, pair.Key == skinName);
            }
        }

        public void SelectSaberHilt(int saberHilt)
        {
            if (!m_IsBound)
            {
                return;
            }
            // The stepper receives the normalized index while the saber preview receives the raw
            // value.
            m_HiltStepper.SetIndexWithoutNotify(SaberHilts.Normalize(saberHilt));
            m_SaberPreview?.SetHilt(saberHilt);
        }

        public void SelectSaberColor(int saberColor)
        {
            if (!m_IsBound)
            {
                return;
            }
            for (var i = 0; i < m_Swatches.Length; i++)
            {
                // A colour outside 0–5 matches no swatch, so all swatches appear unselected.
                m_Swatches[i].EnableInClassList(k_SwatchSelectedClass, i == saberColor);
            }
            m_SaberPreview?.SetColor(saberColor);
        }

        void BuildSkinTiles(ScrollView skinList)
        {
            // Both the ScrollView and the dictionary are cleared so that re-enabling the view
            // doesn't duplicate tiles.
            skinList.Clear();
            m_SkinTiles.Clear();
            var definitionLoader = ServiceLocator.Get<SkinDefinitionLoader>();
            if (definitionLoader == null)
            {
                return;
            }
            foreach (var skinName in definitionLoader.GetAllSkinNames())
            {
                var definition = definitionLoader.GetByName(skinName);
                // userData carries the skin name that OnClickSkinTile reads back; the tile shows
                // the definition's Variant text.
                var tile = new Button { name = skinName, text = definition.Variant, userData = skinName, tooltip = skinName };
                tile.AddToClassList(k_TileClass);
                // The textured modifier class is applied only when HudTextures.Apply reports that
                // it set an icon.
                tile.EnableInClassList(k_TileTexturedClass, HudTextures.Apply(tile, definition.IconTextureKey));
                tile.RegisterCallback<ClickEvent>(OnClickSkinTile);
                m_SkinTiles[skinName] = tile;
                skinList.Add(tile);
            }
        }

        void BuildSwatches(VisualElement container)
        {
            container.Clear();
            for (var i = 0; i < m_Swatches.Length; i++)
            {
                // userData holds the boxed index i, which OnClickSwatch unboxes as the saber
                // colour.
                var swatch = new Button { name = ((SaberColor)i).ToString(), userData = i, tooltip = ((SaberColor)i).ToString() };
                swatch.AddToClassList(k_SwatchClass);
                swatch.AddToClassList(s_SwatchColorClasses[i]);
                swatch.RegisterCallback<ClickEvent>(OnClickSwatch);
                m_Swatches[i] = swatch;
                container.Add(swatch);
            }
        }

        void OnNameChanged(ChangeEvent<string> evt)
        {
            // Every keystroke change is broadcast; this view does not save anything itself.
            Broadcast(new ChangePlayerNameEvent { playerName = evt.newValue });
        }

        void OnClickSkinTile(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Select);
            // currentTarget is the tile the handler was registered on, so its userData is the skin
            // name string.
            Broadcast(new ChangeSkinByNameEvent { skinName = (string)((VisualElement)evt.currentTarget).userData });
        }

        void OnClickSwatch(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Select);
            Broadcast(new ChangeSaberColorEvent { saberColor = (int)((VisualElement)evt.currentTarget).userData });
        }

        void OnHiltChanged(int hilt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Select);
            Broadcast(new ChangeSaberHiltEvent { saberHilt = hilt });
        }

        void OnClickPrevious(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            Broadcast(new LoadPreviousSkinEvent());
        }

        void OnClickNext(ClickEvent evt)
        {
            UIMenuSoundPlayer.Play(UIMenuSoundPlayer.Click);
            Broadcast(new LoadNextSkinEvent());
        }

        void CreateStage()
        {
            // HideAndDontSave keeps the stage out of the hierarchy and out of saved scenes. The
            // camera and light are parented under it, so destroying the stage removes them too.
            m_PreviewStage = new GameObject("PlayerPreviewStage")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            var cameraObject = new GameObject("PreviewCamera");
            m_PreviewCamera = cameraObject.AddComponent<Camera>();
            m_PreviewCamera.transform.SetParent(m_PreviewStage.transform, false);
            m_PreviewCamera.transform.position = s_CameraOffset;
            m_PreviewCamera.transform.LookAt(Vector3.zero);
            m_PreviewCamera.clearFlags = CameraClearFlags.SolidColor;
            m_PreviewCamera.backgroundColor = Color.clear;
            m_PreviewCamera.cullingMask = 1 << k_PreviewLayer;
            m_PreviewCamera.fieldOfView = k_CameraFov;
            m_PreviewCamera.nearClipPlane = k_CameraNear;
            m_PreviewCamera.farClipPlane = k_CameraFar;
            // Kept disabled until UpdatePreviewTexture assigns a target texture, so it never
            // renders straight to the screen.
            m_PreviewCamera.enabled = false;
            var lightObject = new GameObject("PreviewLight");
            var previewLight = lightObject.AddComponent<Light>();
            previewLight.transform.SetParent(m_PreviewStage.transform, false);
            previewLight.type = LightType.Directional;
            previewLight.transform.rotation = Quaternion.Euler(s_LightEuler);
            previewLight.intensity = k_LightIntensity;
            previewLight.cullingMask = 1 << k_PreviewLayer;
            RefreshPreviewInstance();
        }

        void DestroyStage()
        {
            // The texture is released before it is destroyed, and the same order is used when
            // UpdatePreviewTexture replaces it.
            if (m_PreviewTexture != null)
            {
                m_PreviewTexture.Release();
                Object.Destroy(m_PreviewTexture);
                m_PreviewTexture = null;
            }
            if (m_PreviewStage != null)
            {
                Object.Destroy(m_PreviewStage);
                m_PreviewStage = null;
            }
            m_PreviewCamera = null;
            m_PreviewInstance = null;
        }

        void RefreshPreviewInstance()
        {
            // Any previous character is destroyed first, so swapping prefabs leaves at most one
            // instance on the stage.
            if (m_PreviewInstance != null)
            {
                Object.Destroy(m_PreviewInstance);
                m_PreviewInstance = null;
            }
            // Cleared so that Update stops advancing an animation player that belonged to the old
            // instance.
            m_PreviewAnimation = null;
            if (m_CharacterPrefab == null)
            {
                return;
            }
            // Requires m_PreviewStage, which is why SetCharacterPrefab only calls this once the
            // stage exists.
            m_PreviewInstance = Object.Instantiate(m_CharacterPrefab, m_PreviewStage.transform);
            m_PreviewInstance.transform.SetPositionAndRotation(s_CharacterPosition, Quaternion.Euler(s_CharacterEuler));
            // Passing true includes inactive children, so hidden parts are also moved to the
            // preview layer and render if they are activated later.
            var spawnedTransforms = m_PreviewInstance.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < spawnedTransforms.Length; i++)
            {
                spawnedTransforms[i].gameObject.layer = k_PreviewLayer;
            }
            var prefabManager = ServiceLocator.Get<PrefabManager>();
            var animationSet = prefabManager?.LoadPrefab<HumanoidAnimationSet>(k_AnimationSetAddress);
            var characterTables = ServiceLocator.Get<CharacterTables>();
            // An animation player is attached only when both the animation set and CharacterTables
            // are available; otherwise the character stays static.
            if (animationSet != null && characterTables != null)
            {
                m_PreviewAnimation = m_PreviewInstance.AddComponent<CharacterAnimationPlayer>();
                m_PreviewAnimation.Initialize(animationSet, characterTables.Animations);
            }
        }

        void OnPreviewGeometryChanged(GeometryChangedEvent evt)
        {
            UpdatePreviewTexture();
        }

        void UpdatePreviewTexture()
        {
            if (m_PreviewCamera == null)
            {
                return;
            }
            var areaSize = m_PreviewArea.contentRect.size;
            // The content rect reports NaN before the first layout pass, so no texture is created
            // until real sizes arrive.
            if (float.IsNaN(areaSize.x) || float.IsNaN(areaSize.y))
            {
                return;
            }
            // Clamped to at least one pixel; for example, a 0.4-pixel-wide area rounds to 0 and
            // becomes 1.
            var width = Mathf.Max(1, Mathf.RoundToInt(areaSize.x));
            var height = Mathf.Max(1, Mathf.RoundToInt(areaSize.y));
            // Geometry changes that keep the same pixel size reuse the existing texture instead of
            // reallocating it.
            if (m_PreviewTexture != null && m_PreviewTexture.width == width && m_PreviewTexture.height == height)
            {
                return;
            }
            if (m_PreviewTexture != null)
            {
                m_PreviewTexture.Release();
                Object.Destroy(m_PreviewTexture);
            }
            m_PreviewTexture = new RenderTexture(width, height, k_PreviewDepthBits, RenderTextureFormat.ARGB32)
            {
                name = k_PreviewTextureName
            };
            m_PreviewCamera.targetTexture = m_PreviewTexture;
            m_PreviewCamera.enabled = true;
            // Showing the texture as the element's background image is how the camera output
            // appears in the UI.
            m_PreviewArea.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(m_PreviewTexture));
        }
    }
}
