/*
 * Holds the inspector-edited catalog of filter LUTs, color schemes, lighting setups and backdrops.
 * Each entry is keyed by a string id and a display name from DesignSetting. The component acts as
 * a scene singleton: the enabled instance registers itself, and Instance otherwise searches the
 * scene and throws when there is none, so callers get an exception rather than null.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Diorama {
/// <summary>
/// describes filters and lighting scenes. each item in the lists has a unique name for use in the transform trigger.
/// </summary>
public class Filters : MonoBehaviour {
    [Header("Filters")]
    public FilterInfo[] filters;

    public ColorSchemeInfo[] colorSchemes;

    public LightingSetupInfo[] lightingSetups;

    /// <summary>
    /// Data serialized under the field name stages still loads into this array.
    /// </summary>
    [FormerlySerializedAs("stages")]
    public BackdropInfo[] backdrops;
    
    [Serializable]
    public enum Type {
        Lighting,
        Effect,
        Backdrop,
        ColorScheme
    }

    static Filters _instance;
    /// <summary>
    /// The lookup is cached. A destroyed cached instance compares as false under Unity's null
    /// check, which triggers a new search.
    /// </summary>
    public static Filters Instance {
        get {
            if (!_instance) {
                _instance = FindObjectOfType<Filters>();
            }
            if (!_instance) {
                throw new Exception("must be a Filters in the scene");
            }
            return _instance;
        }
    }

    /// <summary>
    /// The most recently enabled Filters replaces any cached instance.
    /// </summary>
    void OnEnable() {
        _instance = this;
    }

    [Serializable]
    public class DesignSetting {
        public string displayName;
        public string id = "";

        [Tooltip("set to false to exclude this item from the inspector dropdowns")]
        public bool showToUser = true;
    }

    [Serializable]
    public class FilterInfo : DesignSetting {
        public Texture2D lut;
        /// <summary>
        /// Range only limits the inspector slider; values set from code are not clamped.
        /// </summary>
        [Range(0,1)]
        public float lutContribution = 1;
    }

    [Serializable]
    public class ColorSchemeInfo : DesignSetting {
        public string attribution = "";
        public string backgroundURL = "";
        public string floorURL = "";

        public Texture2D backgroundTexture;
        public Texture2D floorTexture;

        public Color backgroundColor = Color.white;
        public Vector2 backgroundTiling = Vector2.one;
        public Vector2 backgroundOffset = Vector2.zero;
        
        public Color floorColor = Color.white;
        public Vector2 floorTiling = Vector2.one;
        public Vector2 floorOffset = Vector2.zero;
    }

    [Serializable]
    public class LightingSetupInfo : DesignSetting {
        [Header("Skybox")]
        public Cubemap cubemap;
        [Range(0,1)]
        public float ambientIntensity = 0.28f;
        [Range(0,1)]
        public float stickerEmissiveness = 1;
        [Range(0,1)]
        public float rgbdmeshEmissiveness = 1;
        /// <summary>
        /// Sky exposure goes up to 8 in the inspector, unlike the other lighting sliders, which
        /// stop at 1.
        /// </summary>
        [Range(0,8)]
        public float skyExposure = 1;
        
        [Tooltip("This will be activated when the setup is loaded, and deactivated when unloaded")]
        public GameObject parent;
    }
    
    [Serializable]
    public class BackdropInfo : DesignSetting {
        public GameObject parent;
        [Tooltip("when true, any geometry in DefaultCity will not be rendered")]
        public bool hideDefaultGeometry;
        [Tooltip("when true, uses custom collider transform for detecting wall hits instead of the transforms on the grid")]
        public bool overrideCollisionBounds;
        public Vector3 customBoundsPosition = Vector3.zero;
        public Vector3 customBoundsScale = Vector3.one;
    }
}
}
