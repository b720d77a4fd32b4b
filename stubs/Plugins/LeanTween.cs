// Stand-in for the LeanTween asset: LeanTween, LTDescr, LeanTweenType and the Lean* extensions; tweens run each frame on game time.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Ease types in LeanTween's declaration order (scenes serialize the number).</summary>
public enum LeanTweenType
{
	notUsed, linear, easeOutQuad, easeInQuad, easeInOutQuad, easeInCubic, easeOutCubic, easeInOutCubic,
	easeInQuart, easeOutQuart, easeInOutQuart, easeInQuint, easeOutQuint, easeInOutQuint, easeInSine,
	easeOutSine, easeInOutSine, easeInExpo, easeOutExpo, easeInOutExpo, easeInCirc, easeOutCirc,
	easeInOutCirc, easeInBounce, easeOutBounce, easeInOutBounce, easeInBack, easeOutBack, easeInOutBack,
	easeInElastic, easeOutElastic, easeInOutElastic, easeSpring, easeShake, punch, once, clamp, pingPong,
	animationCurve
}

/// <summary>One tween: it waits its delay, then takes its start value and eases to its end over its time.</summary>
public class LTDescr
{
	internal GameObject gameObject;
	internal bool hasObject;
	internal float time, passed, delay;
	internal LeanTweenType ease = LeanTweenType.linear;
	/// <summary>Called when the tween starts: reads the start value and returns what sets the value for an eased ratio.</summary>
	internal Func<Action<float>> begin;
	Action<float> apply;
	internal Action onStart, onComplete;
	internal Action<float> onUpdate;
	internal bool destroyOnComplete, started, done;

	public LTDescr setDelay(float delay)
	{
		this.delay = delay;
		return this;
	}

	public LTDescr setDestroyOnComplete(bool doesPersist)
	{
		destroyOnComplete = doesPersist;
		return this;
	}

	public LTDescr setEase(LeanTweenType easeType)
	{
		ease = easeType;
		return this;
	}

	public LTDescr setEaseInCirc() { return setEase(LeanTweenType.easeInCirc); }
	public LTDescr setEaseInOutSine() { return setEase(LeanTweenType.easeInOutSine); }
	public LTDescr setEaseOutBounce() { return setEase(LeanTweenType.easeOutBounce); }
	public LTDescr setEaseOutElastic() { return setEase(LeanTweenType.easeOutElastic); }

	public LTDescr setOnComplete(Action onComplete)
	{
		this.onComplete = onComplete;
		return this;
	}

	public LTDescr setOnStart(Action onStart)
	{
		this.onStart = onStart;
		return this;
	}

	public LTDescr setOnUpdate(Action<float> onUpdate)
	{
		this.onUpdate = onUpdate;
		return this;
	}

	internal void Step(float dt)
	{
		if (!started)
		{
			delay -= dt;
			if (delay > 0f)
				return;
			dt = -delay;
			started = true;
			apply = begin?.Invoke();
			onStart?.Invoke();
			if (done)
				return;
		}
		passed += dt;
		float ratio = time <= 0f ? 1f : Math.Min(1f, passed / time);
		apply?.Invoke(LeanTween.Ease(ease, ratio));
		if (ratio >= 1f && !done)
		{
			done = true;
			onComplete?.Invoke();
			if (destroyOnComplete && hasObject && gameObject != null)
				UnityEngine.Object.Destroy(gameObject);
		}
	}
}

public class LeanTween : MonoBehaviour
{
	static readonly List<LTDescr> tweens = new List<LTDescr>();

	static LeanTween()
	{
		Host.PreUpdate += Tick;
		Host.Resetting += tweens.Clear;
	}

	static void Tick()
	{
		float dt = Time.deltaTime;
		foreach (var d in tweens.ToArray())
		{
			if (d.done)
				continue;
			if (d.hasObject && d.gameObject == null)
				d.done = true;
			else
				d.Step(dt);
		}
		tweens.RemoveAll(d => d.done);
	}

	static LTDescr Add(GameObject go, float time, Func<Action<float>> begin)
	{
		var d = new LTDescr { gameObject = go, hasObject = go != null, time = time, begin = begin };
		tweens.Add(d);
		return d;
	}

	static LTDescr Vector(GameObject go, float time, Func<Vector3> get, Action<Vector3> set, Func<Vector3, Vector3> target)
	{
		return Add(go, time, () =>
		{
			var from = get();
			var to = target(from);
			return r => set(Vector3.LerpUnclamped(from, to, r));
		});
	}

	static LTDescr Axis(GameObject go, float time, int axis, float to, Func<Vector3> get, Action<Vector3> set, bool angle = false)
	{
		return Add(go, time, () =>
		{
			float from = get()[axis];
			float end = angle ? from + Mathf.DeltaAngle(from, to) : to;
			return r =>
			{
				var v = get();
				v[axis] = Mathf.LerpUnclamped(from, end, r);
				set(v);
			};
		});
	}

	public static LTDescr value(float from, float to, float time)
	{
		return value(null, from, to, time);
	}

	public static LTDescr value(GameObject gameObject, float from, float to, float time)
	{
		LTDescr d = null;
		d = Add(gameObject, time, () => r => d.onUpdate?.Invoke(Mathf.LerpUnclamped(from, to, r)));
		return d;
	}

	public static LTDescr moveY(GameObject gameObject, float to, float time)
	{
		var t = gameObject.transform;
		return Axis(gameObject, time, 1, to, () => t.position, v => t.position = v);
	}

	public static LTDescr moveLocal(GameObject gameObject, Vector3 to, float time)
	{
		var t = gameObject.transform;
		return Vector(gameObject, time, () => t.localPosition, v => t.localPosition = v, f => to);
	}

	/// <summary>Turns each local Euler angle the short way round to the target.</summary>
	public static LTDescr rotateLocal(GameObject gameObject, Vector3 to, float time)
	{
		var t = gameObject.transform;
		return Vector(gameObject, time, () => t.localEulerAngles, v => t.localEulerAngles = v,
			f => new Vector3(f.x + Mathf.DeltaAngle(f.x, to.x), f.y + Mathf.DeltaAngle(f.y, to.y), f.z + Mathf.DeltaAngle(f.z, to.z)));
	}

	public static LTDescr rotateX(GameObject gameObject, float to, float time)
	{
		var t = gameObject.transform;
		return Axis(gameObject, time, 0, to, () => t.localEulerAngles, v => t.localEulerAngles = v, true);
	}

	public static LTDescr scale(GameObject gameObject, Vector3 to, float time)
	{
		var t = gameObject.transform;
		return Vector(gameObject, time, () => t.localScale, v => t.localScale = v, f => to);
	}

	public static LTDescr scaleX(GameObject gameObject, float to, float time) { return ScaleAxis(gameObject, 0, to, time); }
	public static LTDescr scaleY(GameObject gameObject, float to, float time) { return ScaleAxis(gameObject, 1, to, time); }
	public static LTDescr scaleZ(GameObject gameObject, float to, float time) { return ScaleAxis(gameObject, 2, to, time); }

	static LTDescr ScaleAxis(GameObject gameObject, int axis, float to, float time)
	{
		var t = gameObject.transform;
		return Axis(gameObject, time, axis, to, () => t.localScale, v => t.localScale = v);
	}

	/// <summary>Calls back after the delay (a tween with nothing to change).</summary>
	public static LTDescr delayedCall(GameObject gameObject, float delayTime, Action callback)
	{
		return Add(gameObject, delayTime, null).setOnComplete(callback);
	}

	public static void cancel(GameObject gameObject)
	{
		cancel(gameObject, false);
	}

	/// <summary>Stops every tween on the object; with callOnComplete their completion callbacks run.</summary>
	public static void cancel(GameObject gameObject, bool callOnComplete)
	{
		foreach (var d in tweens.ToArray())
		{
			if (d.done || !d.hasObject || !ReferenceEquals(d.gameObject, gameObject))
				continue;
			d.done = true;
			if (callOnComplete)
				d.onComplete?.Invoke();
		}
	}

	public static bool isTweening(GameObject gameObject)
	{
		return tweens.Exists(d => !d.done && d.hasObject && ReferenceEquals(d.gameObject, gameObject) && d.gameObject != null);
	}

	/// <summary>Robert Penner's easing equations: ease-out and ease-in-out are made from the ease-in curve.</summary>
	internal static float Ease(LeanTweenType type, float t)
	{
		var name = type.ToString();
		// easeSpring, easeShake, punch and animationCurve fall through to linear in this stub,
		// unlike LeanTween, which gives each its own motion or curve.
		if (!name.StartsWith("easeIn") && !name.StartsWith("easeOut"))
			return t;
		if (name.StartsWith("easeInOut"))
		{
			var kind = name.Substring(9);
			return t < 0.5f ? EaseIn(kind, 2f * t) / 2f : 1f - EaseIn(kind, 2f - 2f * t) / 2f;
		}
		if (name.StartsWith("easeIn"))
			return EaseIn(name.Substring(6), t);
		return 1f - EaseIn(name.Substring(7), 1f - t);
	}

	static float EaseIn(string kind, float t)
	{
		switch (kind)
		{
			case "Quad": return t * t;
			case "Cubic": return t * t * t;
			case "Quart": return t * t * t * t;
			case "Quint": return t * t * t * t * t;
			case "Sine": return 1f - Mathf.Cos(t * Mathf.PI / 2f);
			case "Expo": return t <= 0f ? 0f : Mathf.Pow(2f, 10f * t - 10f);
			case "Circ": return 1f - Mathf.Sqrt(Math.Max(0f, 1f - t * t));
			case "Back": return 2.70158f * t * t * t - 1.70158f * t * t;
			case "Elastic": return t <= 0f || t >= 1f ? t : -Mathf.Pow(2f, 10f * t - 10f) * Mathf.Sin((10f * t - 10.75f) * 2f * Mathf.PI / 3f);
			case "Bounce": return 1f - BounceOut(1f - t);
			default: return t;
		}
	}

	static float BounceOut(float t)
	{
		const float n = 7.5625f, d = 2.75f;
		if (t < 1f / d)
			return n * t * t;
		if (t < 2f / d)
			return n * (t -= 1.5f / d) * t + 0.75f;
		if (t < 2.5f / d)
			return n * (t -= 2.25f / d) * t + 0.9375f;
		return n * (t -= 2.625f / d) * t + 0.984375f;
	}
}

public static class LeanTweenExt
{
	public static LTDescr LeanMoveY(this GameObject gameObject, float to, float time)
	{
		return LeanTween.moveY(gameObject, to, time);
	}

	public static void LeanSetPosZ(this Transform transform, float val)
	{
		var p = transform.position;
		p.z = val;
		transform.position = p;
	}
}
