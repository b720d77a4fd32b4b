/*
 * Keeps a stage of scene objects in step with a Timeline of keyframes, where each keyframe holds a
 * set-design state and a list of prop states keyed by GUID, and each GUID matches the name of a
 * child object under the stage root. Loading a timeline, switching keyframes and adding props all
 * end in TweenToKeyframe, which compares the existing children with the keyframe's prop states and
 * then destroys, creates or moves objects, with or without animation. Edits flow the other way:
 * prop moves and set-design changes are copied back into the current keyframe and reported through
 * DidUndoableChange, and squashUndo holds back that report while state is being loaded. Saving
 * runs as a coroutine that writes the timeline as JSON beside a JPG screenshot and can also record
 * a video.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using LookingGlass;

using URandom = UnityEngine.Random;

namespace Diorama {

/// <summary>
/// Expects a SceneRecorder and a PropPlacer on the same GameObject, and a SetDesign and a UIState
/// somewhere in the scene, because OnEnable fetches them and uses them without null checks.
/// </summary>
public class TimelineStage : MonoBehaviour {
    /// <summary>
    /// GetLocalPath strips these prefixes to get a disk path, and GetIdFromURL returns an empty id
    /// for any URL that starts with one of them.
    /// </summary>
    internal const string STREAMING_ASSETS_URL_PREFIX = "streamingassets://";
    internal const string LOCAL_FILE_PREFIX = "file://";

    /// <summary>
    /// Set in OnEnable. A second enabled instance logs an error but still takes the slot, and
    /// OnDisable clears the slot only if it still points to this object.
    /// </summary>
    public static TimelineStage Instance;

    public static string[] StageFileFilters = new string[] { "JSON", "json" };

    public Timeline timeline;
    public GameObject VideoPrefab;

    /// <summary>
    /// Index into timeline.keyframes. LoadTimeline clamps it into range,
    /// SetCurrentKeyframeCreatingNewOnes checks its bounds, and SetCurrentKeyframe trusts its
    /// caller.
    /// </summary>
    private int currentKeyframe = 0;

    /// <summary>
    /// Assigned this transform in OnEnable. Every direct child is a prop object named after its
    /// prop state GUID, which is how StageRoot.Find matches objects to states.
    /// </summary>
    internal Transform StageRoot;

    internal SetDesign setDesign;

    /// <summary>
    /// The bool passes on overwriteUndo from SaveSceneStateToCurrentKeyframe. Every other caller
    /// passes false.
    /// </summary>
    public System.Action<bool> DidUndoableChange;

    /// <summary>
    /// Invoked before a load, so undo cannot step back into the scene that was just left.
    /// </summary>
    public System.Action DoClearUndoStack;

    internal bool IsEditing = true;

    /// <summary>
    /// Highest index SetCurrentKeyframeCreatingNewOnes accepts, so that path can grow the timeline
    /// to at most four keyframes.
    /// </summary>
    const int MAX_KEYFRAME_INDEX = 3;


    internal int CurrentKeyframeIndex() {
        return currentKeyframe;
    }

    internal bool IsEncodingOrUploadingVideo() {
		return false;
    }

    PropPlacer propPlacer;
    /// <summary>
    /// Set to true by a prop move and reset to false by LoadTimeline, which makes AreChangesPresent
    /// mean edited since the last load.
    /// </summary>
    bool hasChanges = false;
    /// <summary>
    /// Set to true by TweenToKeyframe only around setDesign.LoadState, so OnSetDesignChange still
    /// records the state but raises no undo event.
    /// </summary>
    bool squashUndo = false;

    public bool AreChangesPresent {
        get { return hasChanges; }
    }

    private SceneRecorder sceneRecorder;
    private UIState uiState;


    /// <summary>
    /// Receives the current keyframe index and the total keyframe count.
    /// </summary>
    internal System.Action<int, int> OnKeyframeChanged;

    void OnEnable() {
        if (Instance) {
            Debug.LogError("a TimelineStage instance already exists!");
        }
        Instance = this;

        sceneRecorder = GetComponent<SceneRecorder>();

        propPlacer = GetComponent<PropPlacer>();
        propPlacer.DidMoveObject += PropPlacerDidMoveObject;

        setDesign = FindObjectOfType<SetDesign>();
        setDesign.OnChange += OnSetDesignChange;


        uiState = FindObjectOfType<UIState>();
        StageRoot = transform;

        // If no timeline was assigned in the inspector, starts one with a single keyframe and
        // makes it the first undo entry.
        if(timeline == null) {
            LoadTimelineAndSaveUndoState(NewTimeline());
        }
    }

    void OnDisable() {
        if (Instance == this) {
            Instance = null;
        }
        // Removes the same handlers OnEnable added. It assumes propPlacer and setDesign were found
        // when the component was enabled.
        propPlacer.DidMoveObject -= PropPlacerDidMoveObject;
        setDesign.OnChange -= OnSetDesignChange;
    }

    private static string GenerateGUID() {
        return GUIDUtils.New();
    }


    /// <summary>
    /// Handles PropPlacer.DidMoveObject. It marks the stage as changed and copies every child's
    /// transform into the current keyframe, which also raises the undo event.
    /// </summary>
    private void PropPlacerDidMoveObject(Transform t) {
        hasChanges = true;
        SaveSceneStateToCurrentKeyframe();
        var pp = t.GetComponent<PlaceableProp>();
        // Republishes the RGBD focus only when the moved object is a prop whose RGBD mesh is
        // active and enabled, and only when the move did not come from handling a desktop UI
        // message.
        if (pp && pp.rgbdMesh.isActiveAndEnabled && !UIState.handlingMessageFromDesktopUI) {
            // If we moved or scaled the rgbdmesh prop, the user probably wants to refocus it While in the lkg app.
            UIState.PublishState(new UIState.AppStates.DidLoadScene {
                rgbdParams = new UIState.Ops.ChangeRGBDImageParams {
                    focus = RGBDImages.Instance.GetFocus()
                }
            });
        }
    }

    /// <summary>
    /// Runs on every SetDesign change, including the LoadState call inside TweenToKeyframe. The
    /// state is always written into the current keyframe; only the undo notification is held back.
    /// </summary>
    private void OnSetDesignChange() {
        // Update the state.
        GetCurrentKeyframe().setDesignState = setDesign.GetCurrentState();

        // Tell the undo subsystem (but not if we're loading state).
        if (!squashUndo) {
            DidUndoableChange?.Invoke(false);
        }
    }

    public void StartNewTimeline(bool clearLoadingGUID=false) {
        LoadTimelineAndSaveUndoState(NewTimeline(), clearLoadingGUID);
    }

    /// <summary>
    /// Assigns the timeline field as well as returning it. A new timeline has exactly one keyframe,
    /// which keeps index 0 valid for LoadTimeline.
    /// </summary>
    private Timeline NewTimeline() {
        timeline = new Timeline();

        // Set up the first keyframe
        timeline.keyframes.Add(new Keyframe());
        return timeline;
    }

    /// <summary>
    /// Returns true while any direct child of the stage has a LeanTween running, for example during
    /// an animated keyframe change.
    /// </summary>
    internal bool IsTweening()  {
        for (int i = 0; i < transform.childCount; ++i) {
            if (LeanTween.isTweening(transform.GetChild(i).gameObject)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Appends a keyframe, makes it current and gives it the previous keyframe's set-design state,
    /// so the backdrop carries over. It needs at least one existing keyframe, because it reads
    /// index Count - 2.
    /// </summary>
    private void NewKeyframe () {
        timeline.keyframes.Add(new Keyframe());
        currentKeyframe = timeline.keyframes.Count - 1;
        timeline.keyframes[currentKeyframe].setDesignState = timeline.keyframes[currentKeyframe - 1].setDesignState;
	}

    /// <summary>
    /// The copy is a full round trip through JsonUtility, so prop states from the copied keyframe
    /// are new objects; fields JsonUtility does not serialize are lost.
    /// </summary>
    private void NewKeyframeFromCopy (int copyFromKeyframe) {
        timeline.keyframes.Add(DeepCopy(timeline.keyframes[copyFromKeyframe]));
        currentKeyframe = timeline.keyframes.Count - 1;
    }

    /// <summary>
    /// Serializes to JSON and parses it back, which gives an independent copy of every field
    /// JsonUtility can serialize.
    /// </summary>
    private static T DeepCopy<T>(T obj) {
        return JsonUtility.FromJson<T>(JsonUtility.ToJson(obj));
    }

    public enum NewKeyframeMode {
        CreateEmpty,
        CreateCopy
    }
    /// <summary>
    /// Grows the timeline up to keyframeIndex if needed and then jumps there without animation.
    /// Indexes below 0 or above MAX_KEYFRAME_INDEX throw before anything changes. The undo event is
    /// raised even when no keyframes were added.
    /// </summary>
    internal void SetCurrentKeyframeCreatingNewOnes(int keyframeIndex, NewKeyframeMode newKeyframeMode) {
        int oldKeyframeIndex = currentKeyframe;
        if (keyframeIndex < 0) {
            throw new System.Exception("keyframeIndex cannot be negative");
        }
        if (keyframeIndex > MAX_KEYFRAME_INDEX) {
			throw new System.Exception("keyframeIndex cannot be more than MAX_KEYFRAME_INDEX");
		}

        // Example: with 1 keyframe and keyframeIndex 3, 3 - 1 + 1 = 3 keyframes are created. With
        // 4 keyframes, Max clamps the count to 0.
        var numKeyframesToCreate = Mathf.Max(0, keyframeIndex - timeline.keyframes.Count + 1);
        if (numKeyframesToCreate > 0) {
            Debug.LogFormat("Creating {0} new keyframes.", numKeyframesToCreate);
            for (var i = 0; i < numKeyframesToCreate; i++) {
                if (newKeyframeMode == NewKeyframeMode.CreateEmpty) {
                    NewKeyframe();
                } else if (newKeyframeMode == NewKeyframeMode.CreateCopy) {
                    // Every copy is taken from the keyframe that was current before the call, not
                    // from the keyframe added just before it.
                    NewKeyframeFromCopy(oldKeyframeIndex);
                }
            }
            Analytics.UsedButtonAddKeyframe();
        }

        SetCurrentKeyframe(keyframeIndex, animate: false);
        DidUndoableChange?.Invoke(false);
    }

    internal int GetNumKeyframes() {
        return timeline.keyframes.Count;
    }

    /// <summary>
    /// Does no bounds check, so kfIndex must already be valid. Listeners are told before the
    /// keyframe is applied, and the set-design reload raises no undo event.
    /// </summary>
    internal void SetCurrentKeyframe(int kfIndex, bool animate = true) {
        currentKeyframe = kfIndex;
        _NotifyKeyframeChanged();
        TweenToKeyframe(timeline.keyframes[currentKeyframe], animate: animate, triggerUndo: false);
    }

    private void _NotifyKeyframeChanged() {
        OnKeyframeChanged?.Invoke(currentKeyframe, timeline.keyframes.Count);
    }

    const string COLLECTION_NAME_FEATURED = "featured";

    internal System.Action<string> DidLoadTimeline;
    private string timelineGUID;
    private Action OnPreloaded;
    private float preloadStartTime;

    // Called when importing JSON from the web clipboard.
    public void LoadFromJSON(string json, bool animate=true, string serverGUID=null) {
        // A serverGUID is stored by LoadTimeline and sent to DidLoadTimeline listeners; local
        // loads pass null.
        Timeline ts = TimelineSerialization.FromJSON(json);

        // Prevent Undoing from the original scene you just left (or the LKG App scene that is not loaded yet)
        DoClearUndoStack?.Invoke();

		// If we load into keyframe 2... don't do the cool thumb wheel until we're ready
		animate = animate && ts.keyframes.Count < 2;

		// Don't trigger undo, and DO clear currentloadingguid
		LoadTimeline(ts, animate: animate, triggerUndo: false, serverGUID: serverGUID);
	}

    public static string PathToTemplates() {
        return Path.Combine(Startup.streamingAssetsPath, "Templates");
    }

    public void LoadRandomTemplate() {
        // Only .json files directly inside the Templates folder are picked up.
        var templates = Directory.GetFiles(PathToTemplates(), "*.json");
        if (templates.Length == 0) {
            Debug.LogError("No templates found");
            return;
        }

        // Range leaves out its upper bound, so the index is from 0 to Length - 1.
        var filename = templates[URandom.Range(0, templates.Length)];
        LoadFile(filename);
    }

    /// <summary>
    /// Fixed GUID used as both the prop state guid and the prop name of the RGBD mesh, which lets
    /// RGBDPropState and the later lookups find it.
    /// </summary>
    const string rgbdPropGUID = "the-one-rgbd-prop";

    /// <summary>
    /// Returns null when the current keyframe has no RGBD prop state.
    /// </summary>
    public PropState RGBDPropState {
        get {
          return timeline.keyframes[currentKeyframe].propStates.Where(p => p.guid == rgbdPropGUID).FirstOrDefault();
        }
    }

    /// <summary>
    /// Coroutine that parses the file and starts a WebPAnimator load for every prop with a video
    /// URL, all under a temporary "Preloader" object. It waits on ImageCache.WaitUntilAllReady(2f)
    /// and then destroys that object. It does not load the timeline onto the stage.
    /// </summary>
    public IEnumerator PreloadFile(string filename) {
        // Load the file
        var ts = TimelineSerialization.FromJSON(File.ReadAllText(filename));

        // Create a thing to perform the preloading - because stuff is pretty service oriented apparently
        // Create a gameobject that will contain all preloaders - we can delete it at the end if we detect everything is already preloaded
        var preloader = new GameObject("Preloader");

        foreach (var pwn in ts.props)
            if (!string.IsNullOrEmpty(pwn.prop.videoURL)) {
                var go = new GameObject("Preload Animator");
                go.transform.parent = preloader.transform;
                go.AddComponent<WebPAnimator>().LoadURL(pwn.prop.videoURL, cb: null);
            }

        // Wait for the preloads - so on timeout need to destroy the preloader
        yield return ImageCache.WaitUntilAllReady(2f);

        GameObject.Destroy(preloader);
    }

    /// <summary>
    /// Loads without animation, and because it goes through LoadFromJSON the undo stack is cleared
    /// as well.
    /// </summary>
    public void LoadFile(string filename) {
        LoadFromJSON(File.ReadAllText(filename), animate:false);
    }

    /// <summary>
    /// Clears undo, loads with undo held back, and then raises a single undoable change, so the
    /// loaded state becomes the base undo entry.
    /// </summary>
    public void LoadTimelineAndSaveUndoState(Timeline timeline, bool clearLoadingGUID = true) {
        DoClearUndoStack?.Invoke();
        LoadTimeline(timeline, animate: true, triggerUndo: false, serverGUID: null, clearLoadingGUID: clearLoadingGUID);
        DidUndoableChange?.Invoke(false);
    }

    /// <summary>
    /// Order matters: the timeline and index are set before TweenToKeyframe, because
    /// OnSetDesignChange writes into GetCurrentKeyframe() during the tween.
    /// </summary>
    public void LoadTimeline(Timeline timeline, bool animate = true, bool triggerUndo = true, string serverGUID = null, bool clearLoadingGUID = true) {
        this.timeline = timeline;
        timelineGUID = serverGUID;
        // Example: on keyframe 3, loading a timeline with 2 keyframes clamps the index to 1. An
        // empty keyframe list gives Clamp(0, 0, -1) = -1, and the lookup on the next line throws.
        currentKeyframe = Mathf.Clamp(currentKeyframe, 0, timeline.keyframes.Count - 1);
        TweenToKeyframe(timeline.keyframes[currentKeyframe], animate: animate, triggerUndo: triggerUndo);
        _NotifyKeyframeChanged();
        hasChanges = false;
        DidLoadTimeline?.Invoke(timelineGUID);
        // Calls PublishSceneStateChanges after 0.2 seconds through Unity's string-based Invoke, so
        // renaming that method breaks this call with no compile error.
        Invoke("PublishSceneStateChanges", 0.2f);
    }


    /// <summary>
    /// Creates a VideoPrefab instance under StageRoot, named with the GUID so that Find can match
    /// it back to its prop state. Only the WebP, RGBD and Light modes are accepted; any other mode
    /// throws. The prefab is expected to contain a WebPAnimator, an RGBDMesh, a light and both
    /// icons.
    /// </summary>
    GameObject NewGameObjectForProp(Prop prop, string propStateGUID, float aspect=-1, float scaleMultiplier=1f, bool clampScale=false) {
        if(prop.mode != Prop.Mode.WebP && prop.mode != Prop.Mode.RGBD && prop.mode != Prop.Mode.Light) {
            throw new NotSupportedException("Unsupported prop mode " + prop.mode);
        }

        var newGO = Instantiate(VideoPrefab, Vector3.zero, Quaternion.identity, StageRoot);
        newGO.name = propStateGUID;
        var prp = newGO.GetComponent<PlaceableProp>();
        if(prop.mode == Prop.Mode.WebP) {
            var animator = newGO.transform.GetComponentInChildren<WebPAnimator>();
            // Scales once now with the caller's aspect, then again in the load callback with the
            // image's actual aspect.
            SetAnimatorScale(animator, aspect, scaleMultiplier, clampScale);
            var rend = animator.GetComponent<MeshRenderer>();
            animator.enabled = true;
            animator.LoadURL(prop.videoURL, cb: (actualAspect) => {
                SetAnimatorScale(animator, actualAspect, scaleMultiplier, clampScale);
            });

            prp._propRenderer = rend;
        } else if(prop.mode == Prop.Mode.RGBD) {
            RGBDMesh rgbdMesh = newGO.GetComponentInChildren<RGBDMesh>();
            rgbdMesh.enabled = true;
            rgbdMesh.gameObject.GetComponent<MeshRenderer>().enabled = true;
            rgbdMesh.gameObject.GetComponent<Collider>().enabled = true;
            prp._propRenderer = rgbdMesh.gameObject.GetComponent<MeshRenderer>();
            prp._rgbdIcon.AddComponent<HideOnFullscreen>();
        } else if(prop.mode == Prop.Mode.Light) {
            prp._lightIcon.AddComponent<HideOnFullscreen>();
        }
        // Whatever the mode, only the matching light and icon objects stay active.
        prp._light.gameObject.SetActive(prop.mode == Prop.Mode.Light);
        prp._lightIcon.SetActive(prop.mode == Prop.Mode.Light);
        prp._rgbdIcon.SetActive(prop.mode == Prop.Mode.RGBD);

        prp.prop = prop;

        return newGO;
    }

    /// <summary>
    /// Sets x to aspect unless aspect is -1, multiplies all axes by scaleMultiplier, and if
    /// clampScale is set shrinks the scale uniformly to fit MaximumScale. Example: aspect 2 and
    /// multiplier 1.5 give (3, 1.5, 1.5); with a maximum of (2, 2) the factor 2/3 gives (2, 1, 1),
    /// and the y check then passes.
    /// </summary>
    void SetAnimatorScale(WebPAnimator animator, float aspect, float scaleMultiplier, bool clampScale) {
        if (!animator) return;

        var scale = Vector3.one;

        if(!Mathf.Approximately(-1, aspect)) {
            scale.x = aspect;
        }
        scale *= scaleMultiplier;

        // need to pay attention to the shrink_to_fit setting here, and GameSettings.Instance.MaximumScale
        if (clampScale) {
            var maximumScale = GameSettings.Instance.MaximumScale;
            if(scale.x > maximumScale.x) {
                scale *= maximumScale.x / scale.x;
            }
            if (scale.y > maximumScale.y) {
                scale *= maximumScale.y / scale.y;
            }
        }
        animator.transform.localScale = scale;
    }

    public void SetBackgroundAuthor(string author) {
        var kf = GetCurrentKeyframe();
        kf.backgroundAuthor = author;
    }

    public static string SAVE_PATH_ROOT {
        get { return Application.persistentDataPath; }
    }

    /// <summary>
    /// Adds the previous owner's userId to remixChain, creating the list if there is none, and then
    /// makes the current user the owner.
    /// </summary>
    public void OnRemixScene() {

        if (timeline.remixChain == null) {
            timeline.remixChain = new List<string>();
        }

        timeline.remixChain.Add(timeline.userId);

        timeline.userId = User.GetID();
    }

    /// <summary>
    /// Static working sets shared by every TweenToKeyframe call, which clears all three at the
    /// start of each call.
    /// </summary>
    private static HashSet<String> allObjects = new HashSet<string>();
    private static HashSet<String> newObjects = new HashSet<string>();
    private static HashSet<String> deadObjects = new HashSet<string>();

    public float timeDisappear = 0.6f;
    public float timeAppear = 1f;
    /// <summary>
    /// Publishes DidLoadScene with the current set-design state, and adds the RGBD image parameters
    /// only when an RGBD mesh exists.
    /// </summary>
    internal void PublishSceneStateChanges() {
        var rgbd = RGBDImages.Instance.GetTheOneRGBDMesh();
        if(rgbd) {
            var imageParams = rgbd.GetImageParams();
            UIState.PublishState(new UIState.AppStates.DidLoadScene {
                rgbdParams = imageParams,
                setDesignState = setDesign.GetCurrentState()
            });
        } else {
            UIState.PublishState(new UIState.AppStates.DidLoadScene {
                setDesignState = setDesign.GetCurrentState()
            });
        }
    }

    Vector3 rgbdInitialPosition = new Vector3(0.0157583952f, 0.73358292f, 0.4974794f);
    Vector3 rgbdInitialScale = new Vector3(2.40165782f, 2.40165782f, 3.65f);

    /// <summary>
    /// Compares stage children with the keyframe's prop states. A child with no matching state is
    /// destroyed; a state with no matching child gets a new object with its state applied; an
    /// object present in both is moved to its stored transform, with a tween when animate is true.
    /// </summary>
    private void TweenToKeyframe(Keyframe keyframe, bool animate = true, bool triggerUndo = true) {
        allObjects.Clear();
        newObjects.Clear();
        deadObjects.Clear();

        if (!triggerUndo) {
            // Don't trigger an undo event
            squashUndo = true;
        }

        // triggerOnChange is true, so OnSetDesignChange runs and stores this state into the
        // current keyframe; callers make the target keyframe current first.
        setDesign.LoadState(keyframe.setDesignState, triggerOnChange: true);

        // Do trigger undo events
        squashUndo = false;

        foreach (var ps in keyframe.propStates) {
            if (StageRoot.Find(ps.guid) == null) {
                newObjects.Add(ps.guid);
            }
        }

        for (int i = 0; i < StageRoot.childCount; ++i) {
            var childName = StageRoot.GetChild(i).gameObject.name;
            if (!keyframe.propStates.Any(s => s.guid == childName)) {
                deadObjects.Add(childName);
            }
            allObjects.Add(childName);
        }

        // After the union, allObjects holds every GUID that is either on stage or in the keyframe,
        // each only once.
        allObjects.UnionWith(keyframe.propStates.Select(s => s.guid));

        foreach(var guid in allObjects) {
            if (deadObjects.Contains(guid)) {
                var goToDie = StageRoot.Find(guid).gameObject;
                if (animate) {
                    goToDie.GetComponentInChildren<MeshRenderer>().enabled = false;
                    Destroy(goToDie);
                } else {
                    goToDie.GetComponentInChildren<MeshRenderer>().enabled = false;
                    Destroy(goToDie);
                }
            } else if (newObjects.Contains(guid)) {
                // First cannot fail here, because every GUID in newObjects was taken from
                // keyframe.propStates.
                var propState = keyframe.propStates.Where(s => s.guid == guid).First();
                var xform = StageRoot.Find(propState.guid);
                var theProp = timeline.GetProp(propState.propName);
                if (!xform) {
                    xform = NewGameObjectForProp(theProp, guid).transform;
                }

                if (theProp.mode == Prop.Mode.RGBD) {
                    propState.rgbdState.SetOnRGBDMesh(xform.GetComponentInChildren<RGBDMesh>());
                } else if (theProp.mode == Prop.Mode.Light) {
                    propState.lightState.SetOnLight(xform.GetComponent<PlaceableProp>()._light);
                }

                propState.transformState.SetOnTransform(xform);

                var renderer = xform.GetComponentInChildren<MeshRenderer>();
                renderer.enabled = true;

                // When animating, the renderer stays hidden until the bounce tween starts, after a
                // random delay of 0 to 0.25 seconds, so new objects pop in one after another.
                if (animate) {
                    renderer.enabled = false;
                    xform.GetComponentInChildren<MeshRenderer>().enabled = false;

                    LTDescr ltd = propPlacer.BouncePropIn(
                      xform.GetComponent<PlaceableProp>(), // pp
                      xform.position,
                      false // notify
                    );
                    ltd.setDelay(URandom.value * 0.25f);
                    ltd.setOnStart(() => {
                        renderer.enabled = true;
                    });
                }
            } else {
                // Objects present both on stage and in the keyframe; the state must exist, or
                // First throws.
                var propState = keyframe.propStates.Where(s => s.guid == guid).First();
                var transformState = propState.transformState;

                var childFabric = StageRoot.Find(guid).gameObject;

                if (animate) {
                    // Cancels tweens still running on this object, so a quick second keyframe
                    // change does not fight the first one.
                    LeanTween.cancel(childFabric);

                    var placeableProp = childFabric.GetComponent<PlaceableProp>();

                    // why LT? because of footgun https://easings.net/#easeInOutQuint
                    var time = 0.6f;
                    LeanTween.moveLocal(childFabric, transformState.position, time).setEaseInOutSine();
                    LeanTween.rotateLocal(childFabric, transformState.rotation.eulerAngles, time).setEaseInOutSine();

                    Vector3 fromScale = placeableProp.PropScale;

                    // Scale is tweened through PlaceableProp.PropScale with a value tween from 0
                    // to 1, not through the transform's scale.
                    LeanTween.value(childFabric, 0f, 1f, time).setEaseInOutSine().setOnUpdate((float t) => {
                        placeableProp.PropScale = Vector3.Lerp(fromScale, transformState.scale, t);
                    });
                } else {
                    transformState.SetOnTransform(childFabric.transform);
                }

                // RGBD and light parameters are applied right away, without animation.
                if (timeline.GetProp(propState.propName).mode == Prop.Mode.RGBD) {
                     propState.rgbdState.SetOnRGBDMesh(childFabric.transform.GetComponentInChildren<RGBDMesh>());
                } else if (timeline.GetProp(propState.propName).mode == Prop.Mode.Light) {
                     propState.lightState.SetOnLight(childFabric.GetComponent<PlaceableProp>()._light);
                }
            }
        }

    }

    /// <summary>
    /// Colour-only overloads; the depth out value is thrown away.
    /// </summary>
    public void CaptureScreenshot(out Texture2D color) {
        Texture2D depth;
        CaptureScreenshot(out color, out depth, captureDepth: false);
    }

    public void CaptureScreenshot(out Texture2D color, int width, int height) {
        Texture2D depth;
        CaptureScreenshot(out color, out depth, captureDepth: false, width: width, height: height);
    }

    public Camera screenshotCamera;
    /// <summary>
    /// Renders a 2D shot from the Holoplay component into a temporary RenderTexture with a 24-bit
    /// depth buffer and reads it into a new RGB24 texture. A width or height of -1 means the screen
    /// size. The caller owns the returned textures and must destroy them, as _SaveLocallyWithName
    /// does.
    /// </summary>
    public void CaptureScreenshot(out Texture2D color, out Texture2D depth, bool captureDepth=true, int width=-1, int height=-1) {
        var holoplay = FindObjectOfType<Holoplay>();

        if (width == -1) {
            width = Screen.width;
        }
        if (height == -1) {
            height = Screen.height;
        }

        RenderTexture rt = RenderTexture.GetTemporary(width, height, 24);
        holoplay.Take2DScreenShot(rt, false);

        RenderTexture.active = rt;

        var colorTexture = new Texture2D(width, height, TextureFormat.RGB24, false);

        RenderTexture.active = rt;
        colorTexture.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0,false);
        colorTexture.Apply();
        colorTexture.name = "Color";
        // The temporary render texture is released once read, and no longer the active target.
        RenderTexture.active = null;
        RenderTexture.ReleaseTemporary(rt);

        color = colorTexture;
        // Depth is returned as a new blank texture of the same size, or null when not asked for.
        depth = captureDepth ? new Texture2D(width, height, TextureFormat.RGB24, false) : null;
    }

    /// <summary>
    /// Base path without extension of the most recent save, set by _SaveLocallyWithName.
    /// </summary>
    private string localPathRoot;

    /// <summary>
    /// Uses a new GUID on each call, so every save makes a new set of files in the default Scenes
    /// folder and includes a recorded video.
    /// </summary>
    public void SaveLocally() {
        var guid = GUIDUtils.New();
        StartCoroutine(_SaveLocallyWithName(guid, recordSceneVideo: true));
    }

    /// <summary>
    /// Saves to temporaryCachePath with no video. LoadTemp reads back the same name with ".json"
    /// added.
    /// </summary>
    public void SaveTemp(string name, bool editorSaveTemplate = true) {
        StartCoroutine(_SaveLocallyWithName(name, Application.temporaryCachePath, recordSceneVideo: false, editorSaveTemplate: editorSaveTemplate));
    }

    public void LoadTemp(string name) {
        LoadFile(Path.Combine(Application.temporaryCachePath, name + ".json"));
    }

    private static string PortraitsPath () {
        return Path.Combine(Application.persistentDataPath, "Portraits");
    }

    /// <summary>
    /// Creates the Portraits folder here, because _getLocalPathRoot creates a folder only when no
    /// root is given.
    /// </summary>
    public void SavePortrait(string name) {
        string portraitsPath = PortraitsPath();
        if (!Directory.Exists(portraitsPath)) {
            Directory.CreateDirectory(portraitsPath);
        }
        StartCoroutine(_SaveLocallyWithName(name, portraitsPath, recordSceneVideo: false, editorSaveTemplate: false));
    }

    /// <summary>
    /// A missing portrait logs a warning and leaves the stage unchanged.
    /// </summary>
    public void LoadPortrait(string name) {
        var path = Path.Combine(PortraitsPath(), name + ".json");
		if (File.Exists(path)) {
            LoadFile(path);
        } else {
            Debug.LogWarningFormat("Tried to load a scene that doesn't exist: {0}", path);
        }
    }

    /// <summary>
    /// Gives the same name.jpg path that SavePortrait writes, since both go through
    /// _getLocalPathRoot with the Portraits root.
    /// </summary>
    public static string GetPortraitThumbnailPath(string name) {
        return GetLocalSceneScreenshotPath(name, PortraitsPath());
    }

    /// <summary>
    /// Returns root/guid, or persistentDataPath/Scenes/guid when root is null or empty, creating
    /// Scenes if needed. Callers add the extension. With SecondScreenUI set, the path goes through
    /// IPC.ConvertPathToWELRONORApp.
    /// </summary>
    internal static string _getLocalPathRoot(string guid, string root = null, bool editorSaveTemplate = false) {
        string localPathRoot = null;
        if (!string.IsNullOrEmpty(root)) {
            localPathRoot = Path.Combine(root, guid);
        } else {
            string scenesPath = Path.Combine(Application.persistentDataPath, "Scenes");
            if (!Directory.Exists(scenesPath)) {
                Directory.CreateDirectory(scenesPath);
            }
            localPathRoot = Path.Combine(scenesPath, guid);
        }

        if(UIState.SecondScreenUI) {
            localPathRoot = IPC.ConvertPathToWELRONORApp(localPathRoot);
        }

        return localPathRoot;
    }

    private static string GetLocalSceneScreenshotPath(string guid, string root = null) {
        return _getLocalPathRoot(guid, root) + ".jpg";
    }


    /// <summary>
    /// The JSON is written first with the current user's id. The UI is then forced fullscreen for
    /// the screenshot and put back as it was at the end. With recordSceneVideo, recording and
    /// encoding are awaited before the JPG, taken earlier, is written at quality 95.
    /// </summary>
    private IEnumerator _SaveLocallyWithName(string guid, string root = null, bool recordSceneVideo = true, bool editorSaveTemplate = true, bool capturequilt = false) {
        localPathRoot = _getLocalPathRoot(guid, root, editorSaveTemplate);
        timeline.userId = User.GetID();
        File.WriteAllText(localPathRoot + ".json", TimelineSerialization.ToJSON(timeline));
        Debug.Log("wrote " + localPathRoot + ".json");

        var foui = FindObjectOfType<FadeOutUI>();
        bool bWasFullscreen = foui.fullscreen;
        foui.SetFullscreen(true);

        CaptureScreenshot(out var colorTexture);

		if (capturequilt) {
            var holoplay = FindObjectOfType<CameraManager>().capture;
            holoplay.TakeScreenShot(holoplay.quiltRT, localPathRoot + ".quilt.png", true);
		}
        if (recordSceneVideo) {
          yield return sceneRecorder.Record();
          yield return sceneRecorder.EncodeImagesToVideo();
        }

        // Store the JPG
        File.WriteAllBytes((localPathRoot + ".jpg"), colorTexture.EncodeToJPG(95));
        Destroy(colorTexture);

        foui.SetFullscreen(bWasFullscreen);
    }

    /// <summary>
    /// Returns true as soon as any prop URL does not start with "http". An RGBD prop, which
    /// AddRGBDMesh gives an empty videoURL, counts as local.
    /// </summary>
    public bool HasLocalFiles() {
        foreach (var pwn in timeline.props) {
            if (!pwn.prop.videoURL.StartsWith("http")) {
                return true;
            }
        }
        return false;
    }

    private static string GetLocalPath(string propUrl) {
        if (propUrl.StartsWith(LOCAL_FILE_PREFIX)) {
            return propUrl.Substring(LOCAL_FILE_PREFIX.Length);
        }

        if (propUrl.StartsWith(STREAMING_ASSETS_URL_PREFIX)) {
            return Startup.streamingAssetsPath + "/" + propUrl.Substring(STREAMING_ASSETS_URL_PREFIX.Length);
        }

        return null;
    }

    private string GetIdFromURL(string url) {
        if (string.IsNullOrEmpty(url)) {
            return "";
        }

        if (url.StartsWith(LOCAL_FILE_PREFIX) || url.StartsWith(STREAMING_ASSETS_URL_PREFIX)) {
            return "";
        }

        var splitUrl = url.Split('/');
        if (splitUrl.Length > 2) {
            return splitUrl[splitUrl.Length - 2];
        } else {
            return "";
        }
    }

    /// <summary>
    /// Coroutine that gathers remote ids from prop URLs and keyframe backgrounds, looks them up
    /// through a temporary GIFYSearch component, and copies each result's author onto every prop or
    /// keyframe whose URL id matches the id of the result's original webp URL. The component is
    /// removed at the end.
    /// </summary>
    private IEnumerator PopulateAuthors(Timeline timeline) {
        // Load the IDs up
        List<string> propIds = new List<string>();
        List<string> backgroundsIds = new List<string>();
        foreach (var pwn in timeline.props) {
            if (!string.IsNullOrEmpty(GetIdFromURL(pwn.prop.videoURL))) {
                propIds.Add(GetIdFromURL(pwn.prop.videoURL));
            }
        }
        foreach (var kf in timeline.keyframes) {
            if (!string.IsNullOrEmpty(GetIdFromURL(kf.setDesignState.backgroundURL))) {
                backgroundsIds.Add(GetIdFromURL(kf.setDesignState.backgroundURL));
            }
        }

        var search = gameObject.AddComponent<GIFYSearch>();

        if (propIds.Count > 0) {
            yield return search.RequestByIds(propIds.ToArray(), results => {
                foreach (var result in results.data) {
                    foreach (var pwn in timeline.props.FindAll(p => GetIdFromURL(p.prop.videoURL) == GetIdFromURL(result.images.original.webp))) {
                        Debug.Log("Setting prop author " + pwn.prop.videoURL);
                        pwn.prop.author = result.GetAuthor();
                    }
                }
            });

            if (timeline.props.TrueForAll(p => !string.IsNullOrEmpty(p.prop.author))) {
                Debug.Log("Found authors for all props! " + timeline.props);
            } else {
                Debug.Log("DIDN'T find authors for all props");
            }

        }

        if (backgroundsIds.Count > 0) {
            yield return search.RequestByIds(backgroundsIds.ToArray(), results => {
                foreach (var result in results.data) {
                    foreach (var kf in timeline.keyframes) {
                        if (GetIdFromURL(kf.setDesignState.backgroundURL) == GetIdFromURL(result.images.original.webp)) {
                            kf.backgroundAuthor = result.GetAuthor();
                        }
                    }
                }
            });

            if (timeline.keyframes.TrueForAll(kf => !string.IsNullOrEmpty(kf.backgroundAuthor))) {
                Debug.Log("Found authors for all backgrounds!");
            } else {
                Debug.Log("DIDN'T find authors for all backgrounds");
            }
        }

        Destroy(search);
    }

    /// <summary>
    /// Looks up the state by the object's name, and only in the current keyframe. Returns null for
    /// a missing or destroyed prop or when no state matches.
    /// </summary>
    public PropState PropStateForObj(PlaceableProp prop) {
        if(!prop) return null;
        if(!prop.gameObject) return null;

        string guid = prop.gameObject.name;
        var ps = timeline.keyframes[currentKeyframe].propStates.Where(p => p.guid == guid).FirstOrDefault();
        if (ps == null) return null;
        return ps;
    }

    /// <summary>
    /// Changed by deltas in SetLocked and reset to 0 by UnlockAll rather than counted from the
    /// states, so it is only accurate if every lock change goes through those two methods.
    /// </summary>
    int lockCount = 0;
    public int LockCount { get { return lockCount;  } }
    public System.Action<int> LockCountChanged;
    /// <summary>
    /// Unlocks prop states in every keyframe, not just the current one.
    /// </summary>
    public void UnlockAll() {
        foreach (var kf in timeline.keyframes) {
            foreach (var ps in kf.propStates) {
                if (ps.IsLocked()) {
                    ps.SetLocked(false);
                }
            }
        }
        UpdateLockCount(0);
    }

    void UpdateLockCount(int lockCount) {
        this.lockCount = lockCount;
        LockCountChanged?.Invoke(lockCount);
    }

    public void SetLocked(PlaceableProp prop, bool locked) {
        var ps = PropStateForObj(prop);

        // The count goes up on a lock and down on an unlock, only when SetLocked reports a change.
        if(ps != null && ps.SetLocked(locked)) {
            UpdateLockCount(lockCount + (locked ? 1 : -1));
        }
    }

    public bool IsLocked(PlaceableProp prop) {
        if(!prop) return false;
        var ps = PropStateForObj(prop);
        return ps != null && ps.IsLocked();
    }

    /// <summary>
    /// The URL serves as the prop name, so stickers from the same URL share one Prop. For an
    /// existing prop the author is left as it was, but a non-null searchTerm replaces the old one.
    /// </summary>
    private Prop GetOrMakeGIFYProp(string url, out string propName, string author, string searchTerm) {
        // Use url as identifier to avoid loading more than once
        propName = url;
        Prop prop;

        if (!timeline.HasProp(propName)) {
            prop = new Prop();
            prop.mode = Prop.Mode.WebP;
            prop.videoURL = url;
            prop.author = author;
            timeline.SetProp(propName, prop);
        } else {
            prop = timeline.GetProp(propName);
            if (prop == null) {
                throw new Exception("GetProp " + propName + " returned null");
            }
        }

        if(searchTerm != null) {
            prop.searchTerm = searchTerm;
        }

        return prop;
    }


    // Scene objects creators
    public GameObject AddGIFYSticker(string url, Vector3 worldPos, float aspect=-1, string author = "", string searchTerm = null, bool clampScale = false) {
        // Create a new PropState specifically for this keyframe
        var newGUID = GenerateGUID();

        // Each sticker gets its own GUID and prop state but may share a Prop with other stickers.
        string propName;
        var prop = GetOrMakeGIFYProp(url, out propName, author, searchTerm);

        if (prop == null) {
            throw new System.Exception("expected a non-null prop for " + url);
        }

        // Random size factor between the RandomInitialSizeMin and RandomInitialSizeMax settings,
        // passed to SetAnimatorScale as the multiplier.
        var randomScale = URandom.Range(GameSettings.Instance.RandomInitialSizeMin, GameSettings.Instance.RandomInitialSizeMax);
        var newGO = NewGameObjectForProp(prop, newGUID, aspect, randomScale, clampScale);

        var propState = new PropState(newGUID, propName);

        var bounds = newGO.GetComponentInChildren<Renderer>().bounds;
        newGO.transform.position = worldPos;
        // The state is captured from the placed object before TweenToKeyframe, so the tween finds
        // the object already on stage and just applies this same transform again.
        propState.transformState.CopyFromTransform(newGO.transform);

        var keyframe = GetCurrentKeyframe();
        keyframe.propStates.Add(propState);
        TweenToKeyframe(keyframe, animate: false, triggerUndo: false);
        return newGO;
    }

    public GameObject AddRGBDMesh(bool clampScale = false) {
        // Create a new PropState specifically for this keyframe
        var newGUID = rgbdPropGUID;

        // Can both images have the same propName? probably
        string propName = "" + rgbdPropGUID;

        Prop prop;
        // Creates the RGBD Prop only once per timeline; later calls reuse it under the fixed name.
        if (!timeline.HasProp(propName)) {
            prop = new Prop();
            prop.mode = Prop.Mode.RGBD;
            prop.videoURL = "";
            timeline.SetProp(propName, prop);
        } else {
            prop = timeline.GetProp(propName);
            if (prop == null) {
                throw new Exception("GetProp " + propName + " returned null");
            }
        }

        if (prop == null) {
            throw new System.Exception("expected a non-null prop for rgbdmesh");
        }

        var newGO = NewGameObjectForProp(prop, newGUID, 1, 1, clampScale);

        var propState = new PropState(newGUID, propName);

        // The prefab's WebP animator is not used by an RGBD prop, so it is deactivated.
        WebPAnimator animator = newGO.GetComponentInChildren<WebPAnimator>();
        if (animator) {
            animator.gameObject.SetActive(false);
        }

        // The true argument also finds the mesh when it is inactive.
        var rgbdMesh = newGO.GetComponentInChildren<RGBDMesh>(true);

        var keyframe = GetCurrentKeyframe();
        keyframe.propStates.Add(propState);

        // Sets the RGBD images to index 0 before the mesh state is copied into the prop state.
        RGBDImages.Instance.SwitchImages(0);
        newGO.transform.localPosition = new Vector3(0.0604102f, 0.7852996f, 0.4974794f);
        newGO.transform.GetComponentInChildren<PlaceableProp>().PropScale = new Vector3(2.3552198f, 2.3552198f, 3.65f);

        propState.transformState.CopyFromTransform(newGO.transform);
        // Stores the placed transform and the mesh parameters in the new state, so TweenToKeyframe
        // writes the same values back.
        propState.rgbdState.CopyFromRGBDMesh(rgbdMesh);

        TweenToKeyframe(keyframe, animate: false, triggerUndo: false);

        return newGO;
    }


    /// <summary>
    /// The light's GameObject name serves as both GUID and prop name, so lights with the same name
    /// share one Prop and one stage object name.
    /// </summary>
    public GameObject AddLight(Light light, Vector3 worldPos) {
        // Create a new PropState specifically for this keyframe
        var newGUID = light.gameObject.name;

        // Can both images have the same propName? probably
        string propName = "" + light.gameObject.name;

        Prop prop;
        if (!timeline.HasProp(propName)) {
            prop = new Prop();
            prop.mode = Prop.Mode.Light;
            timeline.SetProp(propName, prop);
        } else {
            prop = timeline.GetProp(propName);
            if (prop == null) {
                throw new Exception("GetProp " + propName + " returned null");
            }
        }

        if (prop == null) {
            throw new System.Exception("expected a non-null prop");
        }

        var newGO = NewGameObjectForProp(prop, newGUID, 1, 1, clampScale: true);

        var propState = new PropState(newGUID, propName);

        // A light prop shows no RGBD mesh, so that child is deactivated.
        newGO.GetComponentInChildren<RGBDMesh>(true).gameObject.SetActive(false);

        newGO.transform.position = worldPos;

        var keyframe = GetCurrentKeyframe();
        keyframe.propStates.Add(propState);

        propState.transformState.CopyFromTransform(newGO.transform);
        propState.lightState.CopyFromLight(light);

        TweenToKeyframe(keyframe, animate: false, triggerUndo: false);

        // Refreshes the hover UI now that the light state is applied, and gives any tooltip the
        // text "Light".
        newGO.GetComponentInChildren<PropHover>().UpdateUI();

        var st = newGO.GetComponentInChildren<ShowTooltip>();
        if (st) {
            st.enabled = true;
            st.text = "Light";
        }

        return newGO;
    }

    /// <summary>
    /// No bounds check; relies on currentKeyframe being valid.
    /// </summary>
    Keyframe GetCurrentKeyframe() {
        return timeline.keyframes[currentKeyframe];
    }

    /// <summary>
    /// Picks a z for a new prop just in front of the others. The range is center.z ± 0.4 *
    /// extents.z, where extents is the world position of the local point (1, 1, 1). Example: center
    /// z 0 and extents z 1 give min -0.4 and max 0.4. Props at 0.2 and -0.1 give -0.11, which the
    /// clamp against a random floor between -0.4 and -0.3 leaves at -0.11.
    /// </summary>
    internal float GetFrontmostPosition() {
        var center = propPlacer.placingBounds.transform.TransformPoint(Vector3.zero);
        var extents = propPlacer.placingBounds.transform.TransformPoint(Vector3.one);

        var min = center.z - extents.z * 0.5f * 0.8f;
        var max = center.z + extents.z * 0.5f * 0.8f;

        var pos = max;
        foreach (var child in GetCurrentKeyframe().propStates) {
            pos = Mathf.Min(pos, child.transformState.position.z - 0.01f);
        }

        pos = Mathf.Clamp(pos, URandom.Range(min, min + 0.1f), max);
        return pos;
    }

    /// <summary>
    /// A null prop logs an error and does nothing; anything else goes through RemoveProps.
    /// </summary>
    public void RemoveProp(PlaceableProp prop) {
        if(prop == null) {
            Debug.LogError("passed a null prop to RemoveProp");
            return;
        }
        List<PlaceableProp> props = new List<PlaceableProp>();
        props.Add(prop);
        RemoveProps(props);
    }

    /// <summary>
    /// Destroys the given props and removes their states from the current keyframe only; other
    /// keyframes keep theirs. RGBD and light props are skipped. The undo event is raised only when
    /// at least one state was removed.
    /// </summary>
    public void RemoveProps(List<PlaceableProp> props) {

        var keyframe = GetCurrentKeyframe();

        HashSet<String> deadPropNames = new HashSet<string>();

        int propStateRemoved = 0;

        foreach (var prop in props) {
            if (prop && prop.gameObject) {
                if (prop.prop.mode == Prop.Mode.RGBD || prop.prop.mode == Prop.Mode.Light) {
                    continue;
                }

                var guid = prop.gameObject.name;
                foreach (var propName in keyframe.propStates.Where(p => p.guid == guid).Select(p => p.propName)) {
                    deadPropNames.Add(propName);
                }


                TransformUtils.Destroy(prop.gameObject);

               propStateRemoved +=  keyframe.propStates.RemoveAll(p => p.guid == guid);
            }
        }

        if (propStateRemoved > 0) {
            DidUndoableChange?.Invoke(false);
        }
    }

    // Return a null prop if not valid to clone
    internal PlaceableProp Clone(PlaceableProp prop, Vector3 newPos) {
        // Returns null for light and RGBD props, so only WebP props can be cloned. The source must
        // have a state in the current keyframe, or First throws.
        if(prop.prop.mode == Prop.Mode.Light || prop.prop.mode == Prop.Mode.RGBD) {
            return null;
        }
        // Find the prop state
        var propStates = GetCurrentKeyframe().propStates;

        var srcPropState = propStates.Where(s => s.guid == prop.gameObject.name).First();

        // Create a new PropState
        var newGUID = GenerateGUID();

        // The clone gets a new GUID but shares the source's Prop, and copies its aspect ratio and
        // PropScale. No TweenToKeyframe call or undo event follows.
        var newGO = NewGameObjectForProp(timeline.GetProp(srcPropState.propName), newGUID, prop.AspectRatio);
        newGO.GetComponent<PlaceableProp>().SetPositionAndScale(newPos, prop.PropScale);

        var propState = new PropState(newGUID, srcPropState.propName);

        propState.transformState.CopyFromTransform(newGO.transform);

        propStates.Add(propState);

        return newGO.GetComponent<PlaceableProp>();
    }

    // Called when the scene has changed in some way, in order to update renderstate
    public void SaveSceneStateToCurrentKeyframe(bool overwriteUndo = false) {
		// Outside editing mode, scene changes are not saved to the keyframe and no undo event is
		// raised.
		if (!IsEditing) {
            Debug.LogWarning("SaveSceneStateToCurrentKeyframe called but IsEditing is false");
            return;
		}

        var keyframe = GetCurrentKeyframe();

        // Every stage child needs a state in the current keyframe, or First throws. Only the
        // transform and RGBD parameters are copied back; light settings are not.
        foreach (Transform child in StageRoot) {
            var propName = child.name;

            // Look up the state for this prop
            var propState = keyframe.propStates.Where(p => p.guid == propName).First();
            propState.transformState.CopyFromTransform(child);

            if (timeline.GetProp(propState.propName).mode == Prop.Mode.RGBD) {
                 propState.rgbdState.CopyFromRGBDMesh(child.GetComponentInChildren<RGBDMesh>());
            }
        }

        DidUndoableChange?.Invoke(overwriteUndo);
    }

    void Update() {
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    }
}

}
