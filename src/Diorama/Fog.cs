/*
 * Applies its fog settings to RenderSettings while enabled and puts back the fog that was active
 * at enable time when disabled. Each component restores its own snapshot, so overlapping Fog
 * components return to the original fog only if they are disabled in reverse order.
 */
using System;
using UnityEngine;

namespace Diorama {
/// <summary>
/// filter: sets the given fog settings and unsets them when the filter is removed.
/// </summary>
public class Fog : MonoBehaviour {
    public FogSettings settings;

    FogSettings prevSettings;

    void OnEnable() {
        prevSettings = FogSettings.Current;
        settings.Set();
    }

    void OnDisable() {
        prevSettings.Set();
    }

    [Serializable]
    public class FogSettings {
        public bool enabled;
        public float density;
        public FogMode fogMode = FogMode.Linear;
        public Color color;
        public float fogStartDistance;
        public float fogEndDistance;

        /// <summary>
        /// Builds a fresh snapshot on each access, so later RenderSettings changes do not alter a
        /// stored copy.
        /// </summary>
        public static FogSettings Current =>
            new FogSettings() {
                color = RenderSettings.fogColor,
                enabled = RenderSettings.fog,
                density = RenderSettings.fogDensity,
                fogMode = RenderSettings.fogMode,
                fogStartDistance = RenderSettings.fogStartDistance,
                fogEndDistance = RenderSettings.fogEndDistance
            };

        public void Set() {
            RenderSettings.fogColor = color;
            RenderSettings.fog = enabled;
            RenderSettings.fogDensity = density;
            RenderSettings.fogMode = fogMode;
            RenderSettings.fogStartDistance = fogStartDistance;
            RenderSettings.fogEndDistance = fogEndDistance;
        }
    }
}
}
