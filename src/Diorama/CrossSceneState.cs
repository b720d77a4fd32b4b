using UnityEngine;

namespace Diorama {
public class CrossSceneState : MonoBehaviour {
    public bool skipLogo; // set to true to skip the intro logo/skybox

    public float maxDecodeTimeToRestore; // set to #seconds to restore decoding

    public string sceneOpenedFromGalleryLink; // lets tracking know what caused it to open

    static CrossSceneState _instance;
    /// <summary>
    /// Created lazily on first access and kept across scene loads. DontSave keeps it out of saved
    /// scenes.
    /// </summary>
    public static CrossSceneState Instance {
        get {
            if (!_instance) {
                var o = new GameObject("Cross Scene State");
                _instance = o.AddComponent<CrossSceneState>();
                o.hideFlags = HideFlags.DontSave;
                DontDestroyOnLoad(o);
            }
            return _instance;
        }
    }

    [Tooltip("if on, off startup the save file on disk will not be loaded")]
    public bool resetSave;

    Analytics _analytics;
    /// <summary>
    /// The component is added to the singleton's object, not necessarily to this one.
    /// </summary>
    public Analytics Analytics {
        get {
            if (!_analytics) {
                _analytics = Instance.gameObject.AddComponent<Analytics>();
            }
            return _analytics;
        }
    }

    void OnEnable() {
    }
}
}
