using UnityEngine;
using UnityEngine.SceneManagement;

namespace Diorama {
[RequireComponent(typeof(UIState))]
public class DioramaDebug : MonoBehaviour {
    public StartupMode startupMode;
    UIState uiState;

    const string debug_scene = "debug_scene";

    // saved by the editor every time the app closes/scene is changed/modes are swapped
    [HideInInspector]
    public string sceneToLoad;

    // (mode 2) saved when exiting the app
    [HideInInspector]
    public string emptyTemplate;

    /// <summary>
    /// Unity stores enum fields by integer value, so reordering or inserting members changes what
    /// saved inspector values mean.
    /// </summary>
    public enum StartupMode {
        Normal,
        SearchBarOpenOnNewScene, // load a new default scene
        OpenLastDebugScene,      // load the scene we were editing in last time
        OpenTemplate,            // open the template scene
        CloudGUID,               // opens a provided scene id, stored in the editor
        OpenDepthPic,            // opens a depth photo
    }
}
}
