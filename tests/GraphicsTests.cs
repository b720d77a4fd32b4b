/*
 * Checks three scene effects on a fresh engine: a light manager that fades a light's intensity to
 * zero and back, a fog component that writes its settings into the global render settings while
 * enabled and restores the earlier values when disabled, and the control-alt-I debug overlay in
 * the device app. Time moves only through the input script's waits, so each assertion rests on
 * frame counts, not wall time.
 */
using System.IO;
using Diorama;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
	public class GraphicsTests : EngineTest
	{
		[Fact]
		public void LightManagerFadesTheLightOutAndBackIn()
		{
			LightManager manager = null;
			Light light = null;
			Host.Build(() =>
			{
				var go = new GameObject("Lamp");
				light = go.AddComponent<Light>();
				light.intensity = 2f;
				manager = go.AddComponent<LightManager>();
			});
			// Ten frames let the manager start; an enabled light must keep its set intensity of 2.
			Script("wait 10");
			Assert.True(light.enabled);
			Assert.Equal(2f, light.intensity);

			manager.SetEnabled(false);
			Script("wait 5");
			// Five frames into the fade, the intensity sits strictly between off and full, so the
			// change is gradual rather than a jump.
			Assert.InRange(light.intensity, 0.01f, 1.99f);
			Script("wait 600");
			Assert.Equal(0f, light.intensity, 5);
			Assert.False(light.enabled);

			manager.SetEnabled(true);
			Script("wait 1");
			Assert.True(light.enabled);
			Assert.InRange(light.intensity, 0.001f, 1.99f);
			Assert.True(Host.RunUntil(() => light.intensity > 1.999f, 600));
		}

		[Fact]
		public void FogAppliesItsSettingsWhileEnabledAndRestoresThePreviousOnes()
		{
			// Non-default values are set first so that the restore after disabling can be told
			// apart from the engine's defaults.
			RenderSettings.fog = false;
			RenderSettings.fogColor = Color.gray;
			RenderSettings.fogEndDistance = 300f;
			Fog fog = null;
			Host.Build(() =>
			{
				fog = new GameObject("Filter").AddComponent<Fog>();
				fog.settings = new Fog.FogSettings { enabled = true, color = Color.red, density = 0.2f, fogStartDistance = 1f, fogEndDistance = 20f };
			});
			Script("wait 1");
			Assert.True(RenderSettings.fog);
			Assert.Equal(Color.red, RenderSettings.fogColor);
			Assert.Equal(FogMode.Linear, RenderSettings.fogMode);
			Assert.Equal(20f, RenderSettings.fogEndDistance);

			fog.enabled = false;
			Script("wait 1");
			Assert.False(RenderSettings.fog);
			Assert.Equal(Color.gray, RenderSettings.fogColor);
			Assert.Equal(300f, RenderSettings.fogEndDistance);
		}

		[Fact]
		public void J27CtrlAltIShowsTheDebugOverlayWithTheUserId()
		{
			Open(Device);
			var debug = Host.FindPath("Debug Info").GetComponent<Canvas>();
			Script("keydown LeftControl", "keydown LeftAlt", "key I");
			Assert.True(debug.enabled);
			Assert.Matches("^user id: [A-Za-z0-9]{12}$", debug.GetComponentInChildren<Text>().text.Trim());
			Script("key I", "keyup LeftAlt", "keyup LeftControl");
			Assert.False(debug.enabled);
		}
	}
}
