using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Diorama;
using Player;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace Tests
{
	/// <summary>J3, J4, J6, J17 and J18 through the panels of the player's scenes.</summary>
	public class PanelTests : EngineTest
	{
		static TimelineStage Stage => UIState.Instance.stage;

		/// <summary>Every prop state of the first keyframe has its object on the stage, and there is one.</summary>
		static void AssertSceneShown()
		{
			var states = Stage.timeline.keyframes[0].propStates;
			Assert.NotEmpty(states);
			Assert.All(states, p => Assert.NotNull(Stage.transform.Find(p.guid)));
		}

		string DeviceIPC => Path.Combine(Path.GetDirectoryName(Application.persistentDataPath), Device, "IPC");

		/// <summary>Takes the IPC file messages with that extension the other app wrote.</summary>
		string[] TakeMessages(string extension)
		{
			var files = Directory.GetFiles(DeviceIPC, "*." + extension);
			var texts = files.Select(File.ReadAllText).ToArray();
			Array.ForEach(files, File.Delete);
			return texts;
		}

		/// <summary>Writes messages again into the IPC folder, now that this app listens (both apps cannot run in one engine at once).</summary>
		void Deliver(string extension, string[] messages)
		{
			for (int i = 0; i < messages.Length; i++)
				File.WriteAllText(Path.Combine(DeviceIPC, "message-" + i + "." + extension), messages[i]);
		}

		void OpenTemplate()
		{
			Script("ui Canvas/Title/Button Templates", "wait 10", "ui Canvas/New Scene/Templates/Template(Clone)", "wait 10");
		}

		[Fact]
		public void J17ATemplateOpensFromTheTemplateMenu()
		{
			Open(Device);
			// three templates that fail to parse, one at least in the four slots, and more templates than slots
			var templates = TimelineStage.PathToTemplates();
			File.Copy(Path.Combine(templates, "cat.json"), Path.Combine(templates, "cat2.json"));
			for (int i = 0; i < 3; i++)
				File.WriteAllText(Path.Combine(templates, "broken" + i + ".json"), "{");
			Script("ui Canvas/Title/Button Templates", "wait 2", "ui Canvas/New Scene/Button Back", "ui Canvas/Title/Button Templates", "wait 2");
			Script("hover Canvas/New Scene/Button Random");
			for (int i = 0; i < 15; i++)
			{
				Script("wait 4");
				Assert.NotEmpty(Stage.timeline.keyframes[0].propStates);
			}
			Script("mouse 5 5", "ui Canvas/New Scene/Button Back", "wait 2");
			Assert.Equal(UIState.State.Title, UIState.Instance.state);
			OpenTemplate();
			Script("ui Canvas/Editing/Button Stickers", "wait 60");
			Assert.Equal(UIState.State.Editing, UIState.Instance.state);
			AssertSceneShown();
		}

		[Fact]
		public void J18ASceneIsSavedToSlot1AndLoadedBack()
		{
			Open(Device);
			OpenTemplate();
			var props = Stage.timeline.keyframes[0].propStates.Count;
			Script("ui Canvas/Editing/Button Save", "ui Canvas/Editing/Save Load/Slots/Slot 1", "ui Canvas/Confirm Dialog/Button Yes", "wait 30",
				"ui Canvas/Confirm Dialog/Button Cancel", "ui Canvas/Editing/Button New", "wait 60");
			Assert.Empty(Stage.timeline.keyframes[0].propStates);
			Assert.True(File.Exists(TimelineStage.GetPortraitThumbnailPath("save_slot_1")));
			// the screenshot's render texture is released, not left as the active target
			Assert.Null(RenderTexture.active);
			Script("ui Canvas/Editing/Button Load");
			var slot = Host.FindPath("Canvas/Editing/Save Load/Slots/Slot 1").GetComponent<AssetListItem>();
			RunUntil(() => slot.thumbnail.enabled && slot.thumbnail.texture);
			Script("ui Canvas/Editing/Save Load/Slots/Slot 1", "ui Canvas/Confirm Dialog/Button Yes", "wait 30");
			Assert.Equal(props, Stage.timeline.keyframes[0].propStates.Count);
			AssertSceneShown();
		}

		[Fact]
		public void J4J6AStickerFoundInTheUIAppIsAddedToTheDeviceAppsStage()
		{
			StartGiphy();
			Open(UIApp);
			Assert.True(UIState.SecondScreenUI);
			// The list shows results again after another tab (J27).
			Script("ui Canvas/Editing/Button Stickers", "wait 10", "ui Canvas/Editing/Button Words", "wait 10", "ui Canvas/Editing/Button Stickers",
				"ui Canvas/Editing/Search/Search Bar/Input Field");
			for (int i = 0; i < 20; i++)
				Script("key Backspace");
			Script("type cat", "key Return");
			var results = Host.FindPath("Canvas/Editing/Search/Results").transform;
			RunUntil(() => results.childCount == 8 && results.GetChild(0).GetComponentInChildren<WebPAnimator>().LoadedFirstFrame);
			Script("ui Canvas/Editing/Search/Results/Item(Clone)");
			var message = TakeMessages("dioramaipc").Single();
			var url = JsonUtility.FromJson<UIState.Ops.AddProp>(JsonUtility.FromJson<IPC.IPCMessage>(message).id).url;
			Assert.Contains("/cat01/", url);

			Open(Device, true);
			Script("ui Canvas/Title/Button Templates", "ui Canvas/New Scene/Button Start Empty");
			Deliver("dioramaipc", new[] { message });
			RunUntil(() => Stage.timeline.keyframes[0].propStates.Count == 1);
			Assert.Equal(url, Stage.timeline.GetProp(Stage.timeline.keyframes[0].propStates[0].propName).videoURL);
		}

		[Fact]
		public void J3TheUIAppsEffectTogglesFollowTheSceneTheDeviceAppLoaded()
		{
			Open(Device);
			var scene = File.ReadAllText(Path.Combine(data, "StreamingAssets", "Templates", "stars.json"))
				.Replace("\"backdropId\":\"default\",\"lightingSetupId\":\"default\"", "\"backdropId\":\"open\",\"lightingSetupId\":\"night\"");
			Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "Scenes"));
			File.WriteAllText(Path.Combine(Application.persistentDataPath, "Scenes", "night.json"), scene);
			UIState.Instance.OnLoadTimeline("night");
			Script("wait 30");
			var state = TakeMessages("dioramaipc_state");
			Assert.NotEmpty(state);

			// Received while the Effects tab is closed (editing opens on Depth Photos), shown when it opens.
			Open(UIApp);
			Deliver("dioramaipc_state", state);
			RunUntil(() => Directory.GetFiles(DeviceIPC, "*.dioramaipc_state").Length == 0);
			Script("wait 2", "ui Canvas/Editing/Button Effects", "wait 2");
			RunUntil(() => Object.FindObjectsOfType<UnityEngine.UI.Toggle>().Where(t => t.isOn).Select(t => t.name).ToHashSet().SetEquals(new[] { "open", "night", "default" }));
		}
	}
}
