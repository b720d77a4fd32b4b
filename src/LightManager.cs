using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(Light))]
public class LightManager : MonoBehaviour
{
	public bool LightEnabled => _lightEnabled;

	public float fadeSpeed = 8;

	bool _lightEnabled;

	float _lightAmount;

	Light _light;

	float _intensity;

	void OnEnable()
	{
		// The intensity at the first enable is the full-on value later faded towards; a later
		// enable may find the light faded.
		if (!_light)
		{
			_light = GetComponent<Light>();
			_intensity = _light.intensity;
		}
		SetEnabled(_light.enabled);
		_lightAmount = _lightEnabled ? 1 : 0;
	}

	private void Update()
	{
		var current = _lightAmount;
		// A small t moves only part way each frame, so the light eases towards on or off; larger
		// fadeSpeed fades faster.
		_lightAmount = Mathf.SmoothStep(current, _lightEnabled ? 1 : 0, Time.deltaTime * fadeSpeed);
		// Skips writing to the light once the fade has settled.
		if (Mathf.Approximately(_lightAmount, current))
		{
			return;
		}

		// The fade only nears zero, so the light is switched off below a thousandth of its intensity.
		_light.enabled = _lightAmount > 0.001f;
		_light.intensity = Mathf.Lerp(0, _intensity, _lightAmount);
	}

	public void SetEnabled(bool bEnabled)
	{
		SetEnabled(bEnabled, true);
	}

	public void SetEnabled(bool bEnabled, bool save)
	{
		_lightEnabled = bEnabled;
	}
}
