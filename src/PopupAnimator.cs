/*
 * Animates a set of transforms between parallel lists of recorded poses (closed, open, selected)
 * using LeanTween. Show, Hide, Select and Unselect each choose a source list and a target list. In
 * play mode, Tween snaps each transform to its source pose and then tweens position, rotation and
 * each scale axis toward the target. Outside play mode, the target poses are applied at once.
 * Entries are matched by index across lists, and _tweens records what is running so that the next
 * transition can cancel it and IsTweening can report on it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PopupAnimator : MonoBehaviour
{
    /// <summary>
    /// Show and Select use this easing; Hide and Unselect use tweenTypeHide.
    /// </summary>
    public LeanTweenType tweenTypeShow = LeanTweenType.easeOutElastic;
    public LeanTweenType tweenTypeHide = LeanTweenType.easeInSine;

    /// <summary>
    /// Tween walks stateTo by index and reads stateFrom at the same index, so any two lists used
    /// together must line up entry for entry and the source must be at least as long as the target.
    /// </summary>
    public List<PopupState> stateOpen = new List<PopupState>();
    public List<PopupState> stateClosed = new List<PopupState>();
    public List<PopupState> stateSelected = new List<PopupState>();

    public float timeOpen = 1f, timeClose = 0.2f;

    /// <summary>
    /// Per-axis multiplier on the tween duration for scale; with the default 1.2 on x, a 1 s tween
    /// scales x over 1.2 s.
    /// </summary>
    public Vector3 scaleTimeMultiplier = new Vector3(1.2f, 1, 1);

    public Transform[] trackedTransforms;

    public bool startClosed = true;

    /// <summary>
    /// Each object's duration is multiplied by a random factor between 1 - randomizeTime and 1 +
    /// randomizeTime; at 0.4, a 1 s tween lasts between 0.6 and 1.4 s.
    /// </summary>
    [Range(0f, 1f)]
    public float randomizeTime = 0.4f;

    /// <summary>
    /// Only Show passes this as the tween delay; when coming from closed with setActiveState on,
    /// objects also stay inactive for this long.
    /// </summary>
    public float delayAtStart;

    public bool setActiveState = true;

    public bool ShortcutsEnabled = false;

    /// <summary>
    /// Objects animated by the most recent Tween call; the scale-Z completion callback removes each
    /// one.
    /// </summary>
    private List<GameObject> _tweens = new List<GameObject>();

    public bool IsTweening
    {
        get
        {
            // LeanTween is asked about each object, so an entry still in the list that has stopped
            // tweening counts as idle.
            if (_tweens.Count > 0)
                return _tweens.Any(t => LeanTween.isTweening(t));
            else
                return false;
        }
    }

    private void Start()
    {
        // Open and closed are paired by index during Show and Hide, so when their lengths differ
        // the component is disabled.
        if (this.stateOpen.Count != this.stateClosed.Count)
        {
            Debug.LogError("State error, open and closed don't have same length", this);
            this.enabled = false;
        }

        // Snaps every target to its closed pose so that the first Show animates from there.
        if (startClosed)
            foreach (var x in stateClosed)
                x.Apply();
    }

    void Update()
    {
        if (ShortcutsEnabled)
        {
            if (Input.GetKeyDown(KeyCode.O))
                Show();
            if (Input.GetKeyDown(KeyCode.P))
                Hide();
        }
    }

    public void Show()
    {
        // apply the 'open' state when in edit mode
        if (!Application.isPlaying)
            foreach (var o in stateOpen)
                o.Apply();
        else
            Tween(stateClosed, stateOpen, tweenTypeShow, timeOpen, delayAtStart);
    }

    public void Hide()
    {
        // apply the 'closed' state when in edit mode
        if (!Application.isPlaying)
            foreach (var o in stateClosed)
                o.Apply();
        else
            Tween(stateOpen, stateClosed, tweenTypeHide, timeClose);
    }

    public void Select()
    {
        if (Application.isPlaying)
            Tween(stateOpen, stateSelected, tweenTypeShow, timeOpen);
        else
        {
            foreach (var o in stateSelected)
                o.Apply();
        }
    }

    public void Unselect()
    {
        if (Application.isPlaying)
            Tween(stateSelected, stateOpen, tweenTypeHide, timeClose);
        else
        {
            foreach (var o in stateOpen)
                o.Apply();
        }
    }

    /// <summary>
    /// Cancels the previous call's tweens and any tweens on this GameObject, so a new transition
    /// replaces the old one instead of running on top of it.
    /// </summary>
    void Tween(List<PopupState> stateFrom, List<PopupState> stateTo, LeanTweenType ease, float time, float delay = 0)
    {
        foreach (var t in _tweens)
            LeanTween.cancel(t);
        _tweens.Clear();
        LeanTween.cancel(this.gameObject);

        // These are reference comparisons: fromClosed decides whether the start delay hides
        // objects, and activeOnEnd is false only when the target is the closed list.
        var fromClosed = stateFrom == this.stateClosed;
        var activeOnEnd = stateTo != this.stateClosed;

        for (int i = 0; i < stateTo.Count; i++)
        {
            // A pair whose poses already match gets no tween, no activation change and no
            // completion callback.
            if (PopupState.Equals(stateFrom[i], stateTo[i]))
                continue;

            var s = stateTo[i];

            if (s == null || !s.transform)
                continue;

            var o = s.transform.gameObject;

            LeanTween.cancel(o);

            var t = time;
            t = t * (1f + Random.Range(-randomizeTime, randomizeTime));

            if (setActiveState)
            {
                if (fromClosed && !Mathf.Approximately(delayAtStart, 0))
                {
                    o.SetActive(false);
                    LeanTween.delayedCall(o, delayAtStart, delegate ()
                    {
                        o.SetActive(true);
                    });
                }
                else
                    o.SetActive(true);
            }

            // Snaps the object to the source pose so the tween starts from a known pose, even if
            // an earlier transition was cut off.
            stateFrom[i].Apply();

            LeanTween.moveLocal(o, s.localPosition, t).setEase(ease).setDelay(delay);
            LeanTween.rotateLocal(o, s.localEulerAngles, t).setEase(ease).setDelay(delay);
            LeanTween.scaleX(o, s.localScale.x, t * scaleTimeMultiplier.x).setEase(ease).setDelay(delay);
            LeanTween.scaleY(o, s.localScale.y, t * scaleTimeMultiplier.y).setEase(ease).setDelay(delay);
            // Only the scale-Z tween carries the completion callback. It removes the object from
            // _tweens and, when setActiveState is on, hides the object if the target was closed.
            LeanTween.scaleZ(o, s.localScale.z, t * scaleTimeMultiplier.z).setEase(ease).setDelay(delay)
                .setOnComplete(delegate ()
                {
                    if (_tweens != null && _tweens.Contains(o))
                        _tweens.Remove(o);

                    if (setActiveState)
                        o.SetActive(activeOnEnd);
                });

            _tweens.Add(o);
        }
    }

    [System.Serializable]
    public class PopupState
    {
        public Transform transform;
        public Vector3 localPosition = Vector3.zero;
        public Vector3 localEulerAngles = Vector3.zero;
        public Vector3 localScale = Vector3.one;

        public PopupState(Transform transform)
        {
            this.transform = transform;
            this.localPosition = transform.localPosition;
            this.localEulerAngles = transform.localEulerAngles;
            this.localScale = transform.localScale;
        }

        public void Apply()
        {
            if (!this.transform)
                return;

            this.transform.localPosition = this.localPosition;
            this.transform.localEulerAngles = this.localEulerAngles;
            this.transform.localScale = this.localScale;
        }

        /// <summary>
        /// Compares poses only, not which transform they belong to, using an approximate zero
        /// distance per vector; euler angles of 0 and 360 therefore count as different.
        /// </summary>
        public static bool Equals(PopupState s1, PopupState s2)
        {
            return Mathf.Approximately(Vector3.Distance(s1.localPosition, s2.localPosition), 0) &&
                Mathf.Approximately(Vector3.Distance(s1.localEulerAngles, s2.localEulerAngles), 0) &&
                Mathf.Approximately(Vector3.Distance(s1.localScale, s2.localScale), 0);
        }
    }
}
