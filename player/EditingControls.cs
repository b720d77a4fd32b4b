// The start: the device app's keyframe and light controls on the Editing panel, each calling the stage's method.
using Diorama;
using UnityEngine;
using static Player.Make;

namespace Player
{
	public static partial class Scenes
	{
		/// <summary>Buttons "Keyframe 1".."Keyframe 4" (switch to it, adding copies of the current one up to it) and "Add Light".</summary>
		static void EditingControls(Canvas canvas, UIState ui)
		{
			var editing = canvas.transform.Find("Editing");
			var stage = ui.stage;
			for (int i = 0; i < 4; i++)
			{
				int k = i;
				Row(editing, -385f + 110f * i, -280f, ("Keyframe " + (i + 1), () => { Analytics.UsedButtonChangeKeyframe(); stage.SetCurrentKeyframeCreatingNewOnes(k, TimelineStage.NewKeyframeMode.CreateCopy); }));
			}
			Row(editing, 55f, -280f, ("Add Light", () =>
			{
				var light = Add<Light>("light-" + System.Guid.NewGuid().ToString("N").Substring(0, 12));
				stage.AddLight(light, new Vector3(0.8f, 0.3f, 0f));
				Object.Destroy(light.gameObject);
			}));
		}
	}
}
