using UnityEngine;
using UnityEngine.UI;

namespace Diorama {
public class DebugInfo : MonoBehaviour {
    Canvas canvas;

    void OnEnable() {
        canvas = GetComponent<Canvas>();
    }

    string DebugText() {
        return $@"
user id: {User.GetID()}

";
    }

    void Update() {
        bool commandKey = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool altKey = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        if (Input.GetKeyDown(KeyCode.I) && commandKey && altKey) {
            canvas.enabled = !canvas.enabled;
            Debug.Log(canvas.enabled);
            if (canvas.enabled) {
                canvas.GetComponentInChildren<Text>().text = DebugText();
            }
        }
    }
}
}
