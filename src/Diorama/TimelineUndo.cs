/*
 * Keeps bounded undo and redo stacks of Timeline snapshots for the TimelineStage on the same
 * object. The stage's DidUndoableChange event pushes a snapshot, and DoClearUndoStack empties both
 * stacks. Undo and Redo, triggered by keys or by callers, load a copy of a stored snapshot back
 * into the stage. After each change, OnUndoStateChanged reports whether undo and redo are
 * possible.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Diorama {
public class TimelineUndo : MonoBehaviour {
    private List<Timeline> undoStates = new List<Timeline>();
    private List<Timeline> redoStates = new List<Timeline>();
    private TimelineStage timelineStage;
    /// <summary>
    /// There is no matching unsubscribe, so this flag keeps repeated OnEnable calls from
    /// subscribing twice.
    /// </summary>
    private bool didRegisterEvents; // in OnEnable we have to unregister any earlier registrations

    const int MAX_UNDO_STATES = 20;

    public bool Verbose;
    public delegate void UndoStateChangeFunc(bool canUndo, bool canRedo);
    public UndoStateChangeFunc OnUndoStateChanged;

    void OnEnable() {
        timelineStage = GetComponent<TimelineStage>();
        if (!didRegisterEvents) {
            didRegisterEvents = true;
            timelineStage.DidUndoableChange += SaveState;
            timelineStage.DoClearUndoStack += ClearUndoStack;
        }
    }

    void ClearUndoStack() {
        undoStates.Clear();
        redoStates.Clear();
        UpdateUndoState();
    }

    void Update() {
        bool canCommand = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool canShift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        bool z = Input.GetKeyDown(KeyCode.Z), y = Input.GetKeyDown(KeyCode.Y);
        // Ctrl+Y or Ctrl+Shift+Z redoes, and Ctrl+Z without Shift undoes.
        if (((y && canCommand) || (z && canCommand && canShift))) {
            if (Redo()) {
                Debug.Log("did redo");
                return;
            }
        }
        else if (z && canCommand && !canShift) {
            if (Undo()) {
                Debug.Log("did undo");
            }
        }
    }
    
    void UpdateUndoState() {
        // The top of undoStates is the current state, so undo needs at least two entries.
        bool canUndo = undoStates.Count >= 2, canRedo = redoStates.Count > 0;
        OnUndoStateChanged?.Invoke(canUndo, canRedo);
    }

    /// <summary>
    /// With overwrite, the new snapshot replaces the top entry instead of adding one. Past 20
    /// entries the oldest is dropped, and any new save empties the redo stack.
    /// </summary>
    public void SaveState(bool overwrite) {
        if (Verbose) Debug.LogFormat("TimelineUndo.SaveState(overwrite={0})", overwrite);
        if (overwrite && undoStates.Count > 0) {
            undoStates.RemoveAt(undoStates.Count - 1);
        }
        undoStates.Add(CloneTimeline(timelineStage.timeline));
        if (undoStates.Count > MAX_UNDO_STATES) {
            undoStates.RemoveAt(0);
        }
        redoStates.Clear();
        UpdateUndoState();
    }

    // Pop a task (strokes added and removed) from the undo stack
    public bool Undo() {
        // Example: saves A, B and C give undo [A, B, C]. Undo moves C to redo and loads B, and a
        // later Redo moves C back and loads C.
        if (undoStates.Count < 2) {
            return false;
        }
        Timeline from = undoStates[undoStates.Count - 1];
        Timeline to = undoStates[undoStates.Count - 2];
        undoStates.RemoveAt(undoStates.Count - 1);
        redoStates.Add(from);
        // The counts are recorded so that an error is logged if loading the timeline altered
        // either stack, for example by raising DidUndoableChange.
        int undoStateCount = undoStates.Count, redoStateCount = redoStates.Count;
        timelineStage.LoadTimeline(CloneTimeline(to), false, false, null, true);
        if (undoStates.Count != undoStateCount) {
            Debug.LogError("undo state count changed during LoadTimeline");
        }
        if (redoStates.Count != redoStateCount) {
            Debug.LogError("redo state count changed during LoadTimeline");
        }
        UpdateUndoState();
        return true;
    }

    // Pop a task (strokes added and removed) from the redo stack
    public bool Redo() {
        if (redoStates.Count == 0) {
            return false;
        }
        Timeline to = redoStates[redoStates.Count - 1];
        redoStates.RemoveAt(redoStates.Count - 1);
        undoStates.Add(to);
        timelineStage.LoadTimeline(CloneTimeline(to), false, false, null, true);
        UpdateUndoState();
        return true;
    }

    /// <summary>
    /// A JSON round trip yields a separate Timeline, so edits to the loaded timeline do not change
    /// a stored snapshot.
    /// </summary>
    static Timeline CloneTimeline(Timeline timeline) {
        var str = JsonUtility.ToJson(timeline);
        return JsonUtility.FromJson<Timeline>(str);
    }
}
}
