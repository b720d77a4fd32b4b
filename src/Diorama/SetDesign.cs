/*
 * Ties the diorama's look to four catalogs of presets (post-process filter, backdrop, lighting
 * setup, color scheme) and an optional animated background. It holds the selected id for each
 * kind, and every setter cleans the id through SanitizeID before applying it to shared scene
 * state. OnEnable must run first: it makes private copies of the skybox and post-process profile,
 * gathers every BackdropElement, wires the UI, and then loads the default state. Buttons post a
 * UIState operation instead of changing anything directly, and OnChange fires only when an id
 * actually changes or when the background URL is set.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.PostProcessing;

namespace Diorama {
    public class SetDesign : MonoBehaviour {

        [System.Serializable]
        public struct State {
            public string filterId,
                colorSchemeId,
                backdropId,
                lightingSetupId,
                backgroundURL;

            /// <summary>
            /// Every id uses DEFAULT_FILTER; all four default constants hold the same text, so this
            /// matches each catalog's default. A null backgroundURL means no animated background.
            /// </summary>
            public static State DEFAULT {
                get {
                    string def = DEFAULT_FILTER;
                    return new State {
                        filterId = def,
                        colorSchemeId = def,
                        backdropId = def,
                        lightingSetupId = def,
                        backgroundURL = null
                    };
                } 
            }
        }

        private string currentFilter = DEFAULT_FILTER,
            currentBackdrop = DEFAULT_BACKDROP,
            currentLightingSetup = DEFAULT_LIGHTING,
            currentColorScheme = DEFAULT_COLORSCHEME;

        /// <summary>
        /// Each lookup scans the catalog for the stored id and yields null when nothing matches;
        /// the setters store only ids that SanitizeID has checked or defaulted.
        /// </summary>
        internal Filters.FilterInfo CurrentFilter => filters.FirstOrDefault(f => f.id == currentFilter);
        internal Filters.BackdropInfo CurrentBackdrop => backdrops.FirstOrDefault(s => s.id == currentBackdrop);
        internal Filters.LightingSetupInfo CurrentLightingSetup => lightingSetups.FirstOrDefault(l => l.id == currentLightingSetup);
        internal Filters.ColorSchemeInfo CurrentColorScheme => colorSchemes.FirstOrDefault(c => c.id == currentColorScheme);
        
        // filters
        private Filters.FilterInfo[] filters => Filters.Instance.filters;
        private Filters.BackdropInfo[] backdrops => Filters.Instance.backdrops;
        private Filters.LightingSetupInfo[] lightingSetups => Filters.Instance.lightingSetups;
        private Filters.ColorSchemeInfo[] colorSchemes => Filters.Instance.colorSchemes;
        
        private const string DEFAULT_FILTER = "default",
            DEFAULT_BACKDROP = "default",
            DEFAULT_LIGHTING = "default",
            DEFAULT_COLORSCHEME = "default";

        Listeners listeners;

        [Header("UI")]
        public Button buttonNextStage, buttonNextEffect, buttonNextLightingSetup, buttonNextColorScheme;
        public Slider sliderEffectContribution,
            sliderBackgroundHue,
            sliderFloorHue;
        [Header("Misc")]
        public Transform collisionBounds;
        public GameObject backgroundGeometry;

        public System.Action OnChange;
        private MaterialPropertyBlock mpr;
        private BackdropElement[] renderersBackdrop,
            renderersFloor;
        private PostProcessProfile profile;
        private Filters.FilterInfo[] userFilters;
        private Filters.ColorSchemeInfo[] userColorSchemes;
        private Filters.LightingSetupInfo[] userLightingSetups;
        private Filters.BackdropInfo[] userBackdrops;
        private string backgroundURL;
        public bool projectBackground = false;
        public Projector backgroundProjector;
        public WebPAnimator backgroundAnimator;
        private UIState uiState;

        public State GetCurrentState() {
            return new State {
                filterId = CurrentFilter.id,
                colorSchemeId = CurrentColorScheme.id,
                backdropId = CurrentBackdrop.id,
                lightingSetupId = CurrentLightingSetup.id,
                backgroundURL = backgroundURL
            };
        }

        /// <summary>
        /// Applies filter, backdrop, lighting, color scheme and then background, in that order.
        /// Each setter raises OnChange for its own change, so one call can raise it several times,
        /// and SetBackgroundGIF raises it whenever triggerOnChange is true.
        /// </summary>
        public void LoadState(State customization, bool triggerOnChange = true) {
            SetFilter(customization.filterId, 1f, triggerOnChange);
            SetBackdrop(customization.backdropId, triggerOnChange);
            SetLightingSetup(customization.lightingSetupId, triggerOnChange);
            SetColorScheme(customization.colorSchemeId, triggerOnChange);
            SetBackgroundGIF(customization.backgroundURL, triggerOnChange);
        }
        
        private Material skyboxMaterial;
        Vector3 defaultCollisionBoundsPosition, defaultCollisionBoundsSCale;
        /// <summary>
        /// The steps that LoadState depends on run before the LoadState call at the end: the skybox
        /// copy, the element arrays and the default collision bounds.
        /// </summary>
        private void OnEnable() {

            listeners = new Listeners();

            // make a unique skybox for us 
            skyboxMaterial = new Material(RenderSettings.skybox);
            // The copy is assigned back to RenderSettings so that the SetTexture and SetFloat
            // calls in SetLightingSetup change this copy and not the shared skybox asset.
            skyboxMaterial.name += " (Dynamic)";
            RenderSettings.skybox = skyboxMaterial;

            // find renderers that we'll change color of
            var objectsWithRenderers = Resources.FindObjectsOfTypeAll(typeof(BackdropElement)) as BackdropElement[];
            // filter by what they are (Floor or Backdrop)
            renderersBackdrop = objectsWithRenderers.Where(t => t.type == BackdropElement.Type.Backdrop).ToArray();
            // FindObjectsOfTypeAll also returns inactive objects. Elements of any other type are
            // left out of both arrays, but they still become animator targets below.
            renderersFloor = objectsWithRenderers.Where(t => t.type == BackdropElement.Type.Floor).ToArray();

            uiState = GameObject.FindObjectOfType<UIState>();
            uiState.OnStateChanged += OnStateChanged;

            // Captured once here, so SetBackdrop can put the bounds back after a backdrop that
            // overrides them.
            defaultCollisionBoundsPosition = collisionBounds.localPosition;
            defaultCollisionBoundsSCale = collisionBounds.localScale;

            
            // instantiate profile at runtime
            var profile = GameObject.FindGameObjectWithTag("MainCamera")
                .GetComponentInChildren<PostProcessVolume>().profile;
            
            // Every PostProcessVolume found is then pointed at this one copy, so the
            // FindObjectOfType lookup in SetFilter edits the profile that is rendered.
            this.profile = Instantiate(profile);
            this.profile.name += " (Realtime)";
            
            // set all profiles to our runtime profile
            var everything = Resources.FindObjectsOfTypeAll(typeof(PostProcessVolume));
            foreach (PostProcessVolume p in everything)
                p.profile = this.profile;

            // save our changed color material in a mpr
            mpr = new MaterialPropertyBlock();

            // When no animator is assigned in the Inspector, one is created as a child of this
            // object.
            if (!backgroundAnimator) {
                var anim = new GameObject("Background Animator");
                anim.transform.SetParent(transform);
                backgroundAnimator = anim.AddComponent<WebPAnimator>();
            }
            backgroundAnimator.setEmissionTexture = true;

            // Without projection, the animator draws on every BackdropElement's renderer, with a
            // zero Vector4 standing for "no custom UVs". With projection, it writes into a private
            // copy of the projector's material.
            if (!projectBackground) {
                var backgroundRenderers = new System.Collections.Generic.List<Renderer>();
                var backgroundUVs = new System.Collections.Generic.List<Vector4>();

                for (int i = 0; i < objectsWithRenderers.Length; ++i) {
                    backgroundRenderers.Add(objectsWithRenderers[i].GetComponent<Renderer>());
                    backgroundUVs.Add(objectsWithRenderers[i].useCustomUVs ? objectsWithRenderers[i].uvs : Vector4.zero);
                }
                backgroundAnimator.targets = backgroundRenderers.ToArray();
                backgroundAnimator.customUVs = backgroundUVs.ToArray();
            } else {
                backgroundProjector.material = Instantiate(backgroundProjector.material);
                backgroundProjector.material.mainTexture = null;
                backgroundAnimator.projectorMaterial = backgroundProjector.material;
            }
            // Stays inactive until RefreshBackgroundAnimator receives a non-empty URL.
            backgroundAnimator.gameObject.SetActive(false);

            // The Next* cycling methods use only these subsets, filtered by showToUser; Randomize
            // and Set can still reach the hidden entries.
            userFilters = filters.Where(f => f.showToUser).ToArray();
            userColorSchemes = colorSchemes.Where(f => f.showToUser).ToArray();
            userLightingSetups = lightingSetups.Where(f => f.showToUser).ToArray();
            userBackdrops = backdrops.Where(f => f.showToUser).ToArray();

            // wire up UI elements
            listeners.Add(buttonNextLightingSetup, () => DoFiltersChange(Filters.Type.Lighting));
            listeners.Add(buttonNextEffect, () => DoFiltersChange(Filters.Type.Effect));
            listeners.Add(buttonNextStage, () => DoFiltersChange(Filters.Type.Backdrop));
            listeners.Add(buttonNextColorScheme, () => DoFiltersChange(Filters.Type.ColorScheme));

            // Set before the listener is added, so this assignment does not reach
            // SetFilterContribution through that listener.
            sliderEffectContribution.normalizedValue = 1f;
            listeners.Add(sliderEffectContribution, (value) => {
                SetFilterContribution(value);
            });

            LoadState(State.DEFAULT, false);
        }

        /// <summary>
        /// Changes nothing here; it posts a ChangeSetDesign operation carrying the preset kind to
        /// UIState.
        /// </summary>
        private void DoFiltersChange(Filters.Type type) {
            UIState.Do(UIState.Op.ChangeSetDesign,new UIState.Ops.ChangeSetDesign { type = type });
        }

        /// <summary>
        /// Undoes the wiring from OnEnable. A later OnEnable makes new copies of the skybox and the
        /// profile.
        /// </summary>
        private void OnDisable() {
            listeners.RemoveAll();
            listeners = null;
            uiState.OnStateChanged -= OnStateChanged;
        }

        /// <summary>
        /// In the no-selection editing state, every backdrop parent and the default geometry are
        /// hidden. In any other state, only the geometry is toggled, following the current
        /// backdrop's hideDefaultGeometry.
        /// </summary>
        private void OnStateChanged(UIState.State state)
        {
            var disabled = CurrentBackdrop.hideDefaultGeometry;
            if (state == UIState.State.Editing_NoStickerPropSelected) {
                disabled = true;
                for (int i = 0; i < backdrops.Length; i++) {
                    backdrops[i].parent.SetActive(false);
                }
            }
            backgroundGeometry.SetActive(!disabled);
        }

        /// <summary>
        /// The blend is a lerp from 0 up to the filter's own lutContribution. For example,
        /// lutContribution 0.8 with contribution 0.5 gives a blend of 0.4. The LUT is enabled only
        /// when the filter has one.
        /// </summary>
        private void SetFilter(string id, float contribution = 1f, bool triggerOnChange = true) {
            id = SanitizeID(id, filters);
            bool change = currentFilter != id;
            currentFilter = id;

            // The contribution slider is hidden while the default filter is active.
            sliderEffectContribution.gameObject.SetActive(currentFilter != DEFAULT_FILTER);

            var filter = CurrentFilter;

            float value = Mathf.Lerp(0f, filter.lutContribution, contribution);
            UserLUT userLUT;
            if (FindObjectOfType<PostProcessVolume>().profile.TryGetSettings(out userLUT)) {
                userLUT.lut.Override(filter.lut);
                userLUT.enabled.Override(filter.lut != null);
                userLUT.blend.Override(value);
            }

            if (change&&triggerOnChange)
                OnChange?.Invoke();
        }

        /// <summary>
        /// The id is unchanged, so change is false and a slider move never raises OnChange.
        /// </summary>
        public void SetFilterContribution(float contribution) {
            SetFilter(currentFilter, contribution, true);
        }
        private void SetBackdrop(string id, bool triggerOnChange = true) {
            id = SanitizeID(id, backdrops);
            bool change = currentBackdrop != id;
            currentBackdrop = id;
            // Activates the parent of each backdrop whose id matches the current one and
            // deactivates the rest.
            for (int i = 0; i < backdrops.Length; i++) {
                backdrops[i].parent.SetActive(backdrops[i].id == currentBackdrop);
            }
            CurrentBackdrop.parent.SetActive(true);

            // Backdrops that don't override the bounds get the position and scale captured in
            // OnEnable, so values left by a previous backdrop never carry over.
            if (CurrentBackdrop.overrideCollisionBounds) {
                collisionBounds.localPosition = CurrentBackdrop.customBoundsPosition;
                collisionBounds.localScale = CurrentBackdrop.customBoundsScale;
            } else {
                collisionBounds.localPosition = defaultCollisionBoundsPosition;
                collisionBounds.localScale = defaultCollisionBoundsSCale;
            }

            backgroundGeometry.SetActive(!CurrentBackdrop.hideDefaultGeometry);
            

            if (change&&triggerOnChange)
                OnChange?.Invoke();
        }

        private void SetLightingSetup(string id, bool triggerOnChange = true) {
            id = SanitizeID(id, lightingSetups);
            bool change = currentLightingSetup != id;
            currentLightingSetup = id;
            for (int i = 0; i < lightingSetups.Length; i++) {
                lightingSetups[i].parent.SetActive(lightingSetups[i].id == currentLightingSetup);
            }
            CurrentLightingSetup.parent.SetActive(true);
            
            // set user-specified values
            RenderSettings.ambientIntensity = CurrentLightingSetup.ambientIntensity;

            skyboxMaterial.SetTexture(Shader.PropertyToID("_Tex"), CurrentLightingSetup.cubemap);
            skyboxMaterial.SetFloat(Shader.PropertyToID("_Exposure"), CurrentLightingSetup.skyExposure);
            Shader.SetGlobalFloat(Shader.PropertyToID("_SceneEmissiveness"), CurrentLightingSetup.stickerEmissiveness);
            // The RGBD mesh is updated only if one currently exists.
            if (RGBDMesh.current) {
                RGBDMesh.current.SetEmissiveness(CurrentLightingSetup.rgbdmeshEmissiveness);
            }

            // Only probes set to refresh ViaScripting are re-rendered here, since they would
            // otherwise keep the reflections of the previous lighting.
            var reflectionProbes = GetComponentsInChildren<ReflectionProbe>();
            foreach (var reflectionProbe in reflectionProbes) {
                if (reflectionProbe.refreshMode == UnityEngine.Rendering.ReflectionProbeRefreshMode.ViaScripting) {
                    reflectionProbe.RenderProbe();
                }
            }

            if (change&&triggerOnChange)
                OnChange?.Invoke();
        }

        private void SetColorScheme(string id, bool triggerOnChange = true) {
            id = SanitizeID(id, colorSchemes);
            bool change = currentColorScheme != id;
            currentColorScheme = id;

            // look for the filter requested
            var info = CurrentColorScheme;
            
            // set background color
            foreach (var t in renderersBackdrop) {
                t.SetColor(PROPERTY_COLOR, info.backgroundColor);
                t.SetTexture(PROPERTY_TEXTURE, info.backgroundTexture, info.backgroundTiling, info.backgroundOffset);
                t.SetTexture(PROPERTY_EMISSION, info.backgroundTexture, info.backgroundTiling, info.backgroundOffset);
            }

            // set floor color
            foreach (var t in renderersFloor) {
                t.SetColor(PROPERTY_COLOR, info.floorColor);
                t.SetTexture(PROPERTY_TEXTURE, info.floorTexture, info.floorTiling, info.floorOffset);
                t.SetTexture(PROPERTY_EMISSION, info.floorTexture, info.floorTiling, info.floorOffset);
            }
            
            if (change&&triggerOnChange)
                OnChange?.Invoke();
        }

        /// <summary>
        /// Compares settings by reference against the catalog arrays to pick the matching default.
        /// A null or unmatched array falls through to the color-scheme default. Both an empty id
        /// and an unknown id are logged and replaced by the default.
        /// </summary>
        private string SanitizeID(string id, Filters.DesignSetting[] settings) {
            if (string.IsNullOrEmpty(id)) {
                Debug.LogError("Tried to set a null ID " + id, this);
                if (settings == backdrops) {
                    return DEFAULT_BACKDROP;   
                } else if (settings == filters) {
                    return DEFAULT_FILTER;
                } else if (settings == lightingSetups) {
                    return DEFAULT_LIGHTING;
                } else {
                    return DEFAULT_COLORSCHEME;
                }
            }
            if (settings == null || settings.FirstOrDefault(s => s.id == id) == null) {
                Debug.LogError("No setting found for ID " + id, this);
                if (settings == backdrops) {
                    return DEFAULT_BACKDROP;   
                } else if (settings == filters) {
                    return DEFAULT_FILTER;
                } else if (settings == lightingSetups) {
                    return DEFAULT_LIGHTING;
                } else {
                    return DEFAULT_COLORSCHEME;
                }
            }
            return id;
        }

        static bool IsRightClick() {
            return CustomInputModule.IsRightClick();
        }

        internal void NextBackdrop() {
            Analytics.UsedButtonBackdrop();
            var desiredIndex = Next(userBackdrops, CurrentBackdrop);
            SetBackdrop(userBackdrops[desiredIndex].id);
        }
        internal void NextLightingSetup() {
            Analytics.UsedButtonLighting();
            var desiredIndex = Next(userLightingSetups, CurrentLightingSetup);
            SetLightingSetup(userLightingSetups[desiredIndex].id);
        }
        internal void NextEffect() {
            Analytics.UsedButtonFilter();
            var desiredIndex = Next(userFilters, CurrentFilter);
            SetFilter(userFilters[desiredIndex].id, 1f);
        }
        internal void NextColorScheme() {
            var desiredIndex = Next(userColorSchemes, CurrentColorScheme);
            SetColorScheme(userColorSchemes[desiredIndex].id);
        }

        /// <summary>
        /// Steps one place forward, or back on a right click, and wraps around. With 4 entries,
        /// index 3 plus 1 gives Repeat(4, 4) = 0, and index 0 minus 1 gives 3. An entry missing
        /// from the array has IndexOf -1, so a forward step lands on 0.
        /// </summary>
        private int Next(object[] array, object obj) {
            int increment = IsRightClick()?-1:1;
            return (int)Mathf.Repeat(Array.IndexOf(array, obj) + increment, array.Length);
        }

        /// <summary>
        /// Draws from the full catalogs, not the user subsets, and each setter may raise OnChange.
        /// </summary>
        public void Randomize() {
            SetBackdrop(ArrayUtils.Pick(backdrops).id);
            SetLightingSetup(ArrayUtils.Pick(lightingSetups).id);
            SetFilter(ArrayUtils.Pick(filters).id);
            SetColorScheme(ArrayUtils.Pick(colorSchemes).id);
        }

        /// <summary>
        /// Shows a URL without storing it. An empty URL falls back to the stored background, which
        /// is what RestoreBackgroundGIF relies on.
        /// </summary>
        public void PreviewBackgroundGIF(string url = "")
        {
            RefreshBackgroundAnimator(url);
        }

        public void RestoreBackgroundGIF()
        {
            RefreshBackgroundAnimator(backgroundURL);
        }

        /// <summary>
        /// With no URL from either source, any load is cancelled and the color scheme is reapplied.
        /// This rewrites the textures the animator may have replaced, and raises no OnChange
        /// because the id is unchanged.
        /// </summary>
        void RefreshBackgroundAnimator(string url = "")
        {
            if (string.IsNullOrEmpty(url))
                url = backgroundURL;
            var use = !string.IsNullOrEmpty(url);
            backgroundAnimator.gameObject.SetActive(use);
            backgroundAnimator.ClearCallbacks();
            if (use)
            {
                backgroundAnimator.LoadURLIfDifferent(url, null, false, null);
            }
            else
            {
                backgroundAnimator.CancelLoad();
                // reset to normal state
                SetColorScheme(CurrentColorScheme.id);
            }
        }

        /// <summary>
        /// The URL is stored before the refresh, so the default empty argument resolves to it.
        /// </summary>
        public void SetBackgroundGIF(string url, bool triggerOnChange = true)
        {
            backgroundURL = url;
            RefreshBackgroundAnimator();
            if (triggerOnChange)
                OnChange?.Invoke();
        }

        // sets a given filter value
        public void Set(Filters.Type type, string id) {
            // A null id is dropped with a warning and leaves the design untouched. An empty id
            // still goes through, and SanitizeID turns it into the default. Unknown types are
            // ignored.
            if (id == null) {
                Debug.LogWarning(string.Format("got a null id in SetDesign(type={0}, id)", type));
                return;
            }
            switch (type) {
                case Filters.Type.Backdrop:
                    SetBackdrop(id);
                    break;
                case Filters.Type.ColorScheme:
                    SetColorScheme(id);
                    break;
                case Filters.Type.Effect:
                    SetFilter(id);
                    break;
                case Filters.Type.Lighting:
                    SetLightingSetup(id);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shader property names that BackdropElement's setters receive in SetColorScheme.
        /// </summary>
        private const string PROPERTY_COLOR = "_Color";
        private const string PROPERTY_TEXTURE = "_MainTex";
        private const string PROPERTY_EMISSION = "_EmissionTex";
    }
}
