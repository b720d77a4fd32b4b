/*
 * Blends a camera rig between a default pose, a close browsing pose and a title-screen position as
 * the UI state changes. OnStateChanged turns the UI state and the fullscreen flag into three
 * target booleans. Update eases one weight toward each target with SmoothDamp, and UpdateValues
 * mixes the poses by those weights onto cameraParent and the Holoplay capture. Force sets a pose
 * directly from the values it is given.
 */
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Diorama {
public class CameraManager : MonoBehaviour
{
    [Header("Transition")]
    public float transitionTime = 3f;
    public LeanTweenType easeType = LeanTweenType.easeInOutCirc;

    [Header("Default")]
    public Vector3 defaultPosition = Vector3.zero;
    public float defaultSize = 1.12f;
    public float defaultFov = 36.2f;

    [Header("Browsing")]
    public Vector3 browsingPosition = Vector3.zero;
    public float browsingSize = 1.12f;
    public float browsingFov = 36.2f;
    public float browsingSwivelAmount = 30f;
    public float browsingSwivelFrequency = 2f;

    [Header("Title Screen")]
    public Vector3 titlePosition = new Vector3(0f, 4f, 0f);

    public Transform cameraParent;
    public LookingGlass.Holoplay capture;

    UIState state;

    /// <summary>
    /// Each weight runs from 0 to 1 and eases toward its target boolean over roughly transitionTime
    /// seconds.
    /// </summary>
    float weightSwivel;
    float weightCloseup;
    float weightTitleScreen;

    FadeOutUI fadeOut;

    private void OnEnable()
    {
        fadeOut = FindObjectOfType<FadeOutUI>();

        state = GameObject.FindObjectOfType<UIState>();
        if (state)
        {
            state.OnStateChanged += OnStateChanged;
        }

        if (fadeOut)
        {
            fadeOut.OnFullscreenModeChange += OnFullscreenModeChange;
        }

        // Starting the title weight at 1 puts the camera at the title position on the first frame,
        // instead of easing in from the default pose.
        weightTitleScreen = 1f;

        UpdateValues();
    }
    private void OnDisable()
    {
        if (state)
        {
            state.OnStateChanged -= OnStateChanged;
        }

        if (fadeOut)
        {
            fadeOut.OnFullscreenModeChange -= OnFullscreenModeChange;
        }
    }

    private void OnFullscreenModeChange(bool bFullscreeen)
    {
        UpdateTargets();
    }
    private void OnStateChanged(UIState.State state)
    {
        titleScreen = state == UIState.State.Title;
        // Closeup also holds while the fade-out component reports fullscreen, whatever the UI
        // state is.
        closeup = state == UIState.State.Autoplay || fadeOut.fullscreen;
        swivel = state == UIState.State.ConfirmPublish || state == UIState.State.Browsing || state == UIState.State.Autoplay;
        UpdateTargets();
    }
    bool swivel;
    bool closeup;
    bool titleScreen;
    void UpdateTargets()
    {
    }

    /// <summary>
    /// SmoothDamp velocities, one per weight; each must persist between frames and stay separate so
    /// the three eases do not disturb one another.
    /// </summary>
    float v_s;
    float v_c;
    float v_f;
    void Update()
    {
        weightSwivel = Mathf.SmoothDamp(weightSwivel, swivel ? 1f : 0f, ref v_s, transitionTime);
        weightCloseup = Mathf.SmoothDamp(weightCloseup, closeup ? 1f : 0f, ref v_c, transitionTime);
        weightTitleScreen = Mathf.SmoothDamp(weightTitleScreen, titleScreen ? 1f : 0f, ref v_f, transitionTime);
        UpdateValues();
    }

    void UpdateValues()
    {
        // The swivel keeps oscillating with Time.time and the weight only scales it, so fading the
        // swivel out eases the angle back toward 0 rather than freezing it mid-swing.
        float swivelAmount = Mathf.Sin(Time.time * browsingSwivelFrequency) * browsingSwivelAmount;
        cameraParent.localEulerAngles = new Vector3(0f, Mathf.LerpAngle(0f, swivelAmount, weightSwivel), 0f);

        var position = defaultPosition;
        position = Vector3.Lerp(position, browsingPosition, weightCloseup);
        // The title lerp comes last, so at full title weight the position is titlePosition
        // whatever the closeup weight is; size and field of view ignore the title weight.
        position = Vector3.Lerp(position, titlePosition, weightTitleScreen);
        cameraParent.localPosition = position;

        var size = defaultSize;
        size = Mathf.Lerp(size, browsingSize, weightCloseup);
        capture.size = size;

        var fov = defaultFov;
        fov = Mathf.Lerp(fov, browsingFov, weightCloseup);
        capture.fov = fov;
    }

    /// <summary>
    /// swivelRatio is a fraction of one swivel cycle: 0.25 gives sin(pi/2) = 1 and so the full
    /// swivelAmount, while 0.5 gives 0. The smoothed weights are left unchanged, so the next Update
    /// recomputes the pose from them.
    /// </summary>
    public void Force(float swivelAmount, float swivelRatio, float closeup)
    {
        cameraParent.localEulerAngles = new Vector3(0f, Mathf.Sin(2 * Mathf.PI * swivelRatio) * swivelAmount, 0f);
        cameraParent.localPosition = Vector3.Lerp(defaultPosition, browsingPosition, closeup);
        capture.size = Mathf.Lerp(defaultSize, browsingSize, closeup);
        capture.fov = Mathf.Lerp(defaultFov, browsingFov, closeup);
    }
}

}
