/*
 * Holds scale and z amounts, a beat value and three curves, and in Start records the transform's
 * initial local scale and position into _ls and _lp.
 */
using UnityEngine;

public class ScaleToBeat : MonoBehaviour
{
    public float scale = 0.1f, z = 0.1f;
    public float beat = 0;

    public AnimationCurve scaleCurveX = AnimationCurve.Linear(0, 0, 1, 1);
    public AnimationCurve scaleCurveY = AnimationCurve.Linear(0, 0, 1, 1);
    public AnimationCurve zCurve = AnimationCurve.Linear(0, 0, 1, 1);

    Vector3 _ls, _lp;

    void Start()
    {
        _ls = this.transform.localScale;
        _lp = this.transform.localPosition;
    }

    void Update()
    {
    }
}
