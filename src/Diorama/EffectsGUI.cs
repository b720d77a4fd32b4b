/*
 * Builds three toggle lists (lighting, backdrops, filters) from the Filters settings arrays when
 * the component starts, naming each toggle after its setting id. When the user switches a toggle
 * on, it sends a ChangeSetDesign op through UIState, with the setting type worked out from which
 * array the toggle came from. UpdateForSetDesignState works the other way: it sets the toggles
 * from an incoming state while a flag keeps their listeners from sending ops back. The last state
 * received is kept so that toggles built later start with the right one switched on.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Diorama {

    public class EffectsGUI : MonoBehaviour {

        public Toggle prefabToggle;
        public ToggleGroup groupLighting;
        public ToggleGroup groupBackdrops;
        public ToggleGroup groupFilters;

        /// <summary>
        /// True only while UpdateForSetDesignState is setting toggles, so the onValueChanged
        /// listeners can tell those changes apart from user clicks and don't send them back as new
        /// ops.
        /// </summary>
        private bool updatingFromDeviceMessage;

        void Start() {
            InstantiateGroup(groupLighting, Filters.Instance.lightingSetups);
            InstantiateGroup(groupBackdrops, Filters.Instance.backdrops);
            InstantiateGroup(groupFilters,  Filters.Instance.filters);
        }

        /// <summary>
        /// Null until the first state arrives; InstantiateGroup reads it to decide which new toggle
        /// starts switched on.
        /// </summary>
        private SetDesign.State? _lastReceivedState;

        public void UpdateForSetDesignState(SetDesign.State state) {
            // The finally block resets the flag even if a group update throws; otherwise every
            // later user click would be ignored.
            updatingFromDeviceMessage = true;
            try {
                UpdateGroupUI(groupFilters, state.filterId);
                UpdateGroupUI(groupBackdrops, state.backdropId);
                UpdateGroupUI(groupLighting, state.lightingSetupId);
            } finally {
                updatingFromDeviceMessage = false;
            }
            _lastReceivedState = state;
        }

        private void UpdateGroupUI(ToggleGroup group, string id) {
            foreach (var toggle in group.GetToggles()) {
                // Matching is by GameObject name, which InstantiateGroup set to the setting id, so
                // each toggle is on only if its id equals the given one.
                toggle.isOn = toggle.name == id;
            }
        }

        void CleanGroup(ToggleGroup group) {
            // Children are collected first and destroyed after the loop, so the transform's child
            // list isn't changed while it is being enumerated; children without a Toggle are left
            // in place.
            var goesToDestroyed = new List<GameObject>();
            foreach (Transform child in group.transform) {
                Toggle toggle = child.GetComponent<Toggle>();
                if (toggle) {
                    // Destroy only takes effect at the end of the frame, so listeners are removed
                    // now to stop the old toggles from sending ops in the meantime.
                    toggle.onValueChanged.RemoveAllListeners();
                    goesToDestroyed.Add(child.gameObject);
                }
            }
            foreach (GameObject go in goesToDestroyed) {
                Destroy(go);
            }
        }

        void InstantiateGroup(ToggleGroup group, Filters.DesignSetting[] settings) {
            CleanGroup(group);

            foreach (var setting in settings) {
                // Settings with showToUser false get no toggle, so UpdateGroupUI finds no match
                // for their ids and switches every toggle in that group off.
                if (setting.showToUser) {
                    var id = setting.id;
                    Toggle toggle = Instantiate(prefabToggle, group.transform.position, Quaternion.identity, group.transform);
                    toggle.name = id;
                    // Without a stored state, new toggles keep whatever isOn value the prefab has.
                    if (_lastReceivedState != null) {
                        var state = (SetDesign.State)_lastReceivedState;
                        if (group == groupLighting) {
                            toggle.isOn = id == state.lightingSetupId;
                        } else if (group == groupBackdrops) {
                            toggle.isOn = id == state.backdropId;
                        } else if (group == groupFilters) {
                            toggle.isOn = id == state.filterId;
                        }
                    }
                    toggle.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = setting.displayName;
                    toggle.group = group;
                    // The lambda captures this setting's id and array. Only a switch to on sends
                    // an op, so a toggle being switched off by the group doesn't send a second
                    // one.
                    toggle.onValueChanged.AddListener((bool ticked) => {
                        if (ticked && !updatingFromDeviceMessage) {
                            var type = GetSettingsType(settings);
                            UIState.Do(UIState.Op.ChangeSetDesign, new UIState.Ops.ChangeSetDesign { type = type, id = id });
                        }
                    });
                }
            }

            // workaround for the layout to update the scrollable container
            group.gameObject.SetActive(false);
            group.gameObject.SetActive(true);
        }

        /// <summary>
        /// Compares array references, not contents. For example, groupBackdrops was built from
        /// Filters.Instance.backdrops, so its toggles report Backdrop. An array matching none of
        /// them falls back to Effect.
        /// </summary>
        Filters.Type GetSettingsType(Filters.DesignSetting[] settings) {
            if (settings == Filters.Instance.filters) {
                return Filters.Type.Effect;
            } else if (settings == Filters.Instance.backdrops) {
                return Filters.Type.Backdrop;
            } else if (settings == Filters.Instance.lightingSetups) {
                return Filters.Type.Lighting;
            } else if (settings == Filters.Instance.colorSchemes) {
                return Filters.Type.ColorScheme;
            } else {
                return Filters.Type.Effect;
            }
        }
    }
}
