using UnityEngine;

namespace Diorama {
// Each instance of 'this' represents the state of input devices
// at the beginning of a frame.
public struct InputState {
    public bool left;
    public bool leftDown;
    public bool leftUp;

    public bool right;
    public bool rightDown;
    public bool rightUp;

    public bool middle;
    public bool middleDown;
    public bool middleUp;

    // If the mouse wasn't hovering over the Unity editor window during play mode, we will miss button presses.
    // Polling the device during Update allows us to not miss them.
    static int lastFrame = -1;
    static InputState _thisFrame;
    /// <summary>
    /// Summaries of the three buttons, for callers that don't care which button was used.
    /// </summary>
    public bool anyDown {
        get { return leftDown || rightDown || middleDown; }
    }
    public bool anyUp {
        get { return leftUp || rightUp || middleUp; }
    }
    public bool any {
        get { return left || right || middle; }
    }

    /// <summary>
    /// if this is called multiple times by multiple objects in the same frame, it always returns the state of the first call
    /// </summary>
    public static InputState Get() {
        // Polls the mouse only on the first call in a frame. Later calls that frame get the cached
        // copy, so every caller sees the same presses. A struct is returned by value, so callers
        // cannot change the cache. lastFrame starts at -1 so the first call always polls.
        if (lastFrame == Time.frameCount) {
            return _thisFrame;
        }
        lastFrame = Time.frameCount;
        _thisFrame.leftDown = Input.GetMouseButtonDown(0);
        _thisFrame.leftUp = Input.GetMouseButtonUp(0);
        _thisFrame.left = Input.GetMouseButton(0);
        _thisFrame.rightDown = Input.GetMouseButtonDown(1);
        _thisFrame.rightUp = Input.GetMouseButtonUp(1);
        _thisFrame.right = Input.GetMouseButton(1);
        _thisFrame.middleDown = Input.GetMouseButtonDown(2);
        _thisFrame.middleUp = Input.GetMouseButtonUp(2);
        _thisFrame.middle = Input.GetMouseButton(2);
        return _thisFrame;
    }
}
}
