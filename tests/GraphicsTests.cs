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
			Script("wait 10");
			Assert.True(light.enabled);
			Assert.Equal(2f, light.intensity);

			manager.SetEnabled(false);
			Script("wait 5");
			Assert.InRange(light.intensity, 0.01f, 1.99f);
			Script("wait 600");
			Assert.Equal(0f, light.intensity, 5);

			manager.SetEnabled(true);
			Script("wait 1");
			Assert.True(light.enabled);
			Assert.InRange(light.intensity, 0.001f, 1.99f);
			Assert.True(Host.RunUntil(() => light.intensity > 1.999f, 600));
		}

		[Fact]
		public void FogAppliesItsSettingsWhileEnabledAndRestoresThePreviousOnes()
		{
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
		public void AnalyticsSendsNothingBeforeConsentAndKeepsTheAnswer()
		{
			var log = new StringWriter();
			var output = Host.Output;
			Host.Output = log;
			try
			{
				Diorama.Analytics.TutorialStart();
				Diorama.Analytics.AddedProp(true);
				Script("wait 1");
				Assert.False(Diorama.Analytics.Responded);
				Assert.DoesNotContain("Analytics event", log.ToString());

				Diorama.Analytics.SetConsent(true);
				Diorama.Analytics.AddedProp(true);
				Assert.Contains("Analytics event edit_added_prop {dragged=True}", log.ToString());

				// The answer outlives the component and the process: a new one reads it from PlayerPrefs.
				Object.Destroy(CrossSceneState.Instance.gameObject);
				Script("wait 1");
				PlayerPrefs.Reload();
				Assert.True(Diorama.Analytics.Responded);
				Assert.True(Diorama.Analytics.Consent);
				Diorama.Analytics.SetConsent(false);
				Diorama.Analytics.TutorialComplete();
				Assert.DoesNotContain("tutorial_complete", log.ToString());
				Assert.Equal(0, PlayerPrefs.GetInt("contentCreatorSimulator.consent", -1));
			}
			finally
			{
				Host.Output = output;
			}
		}

		[Fact]
		public void UserIdIsMadeOnceKeptInAFileAndALongStoredIdIsReplaced()
		{
			Text text = null;
			Host.Build(() =>
			{
				var canvas = new GameObject("Debug Canvas", typeof(RectTransform)).AddComponent<Canvas>();
				canvas.enabled = false;
				canvas.gameObject.AddComponent<DebugInfo>();
				text = new GameObject("Text", typeof(RectTransform)).AddComponent<Text>();
				text.transform.SetParent(canvas.transform, false);
			});
			string ShownId()
			{
				Script("keydown LeftControl", "keydown LeftAlt", "key I", "key I", "keyup LeftAlt", "keyup LeftControl");
				return text.text.Trim().Substring("user id: ".Length);
			}
			// A new start of the program: the id cached in memory is gone.
			void Restart() => typeof(User).GetField("_id", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
			var file = Path.Combine(Application.persistentDataPath, "userid");

			Restart();
			File.WriteAllText(file, new string('x', 64));
			var id = ShownId();
			Assert.Matches("^[A-Za-z0-9]{12}$", id);
			Assert.Equal(id, File.ReadAllText(file));
			Assert.Equal(id, ShownId());
			Restart();
			Assert.Equal(id, ShownId());

			Restart();
			File.WriteAllText(file, new string('y', 63) + "\n");
			Assert.Equal(new string('y', 63), ShownId());
		}
	}
}
