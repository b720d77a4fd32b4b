using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Diorama;
using Player;
using UnityEngine;
using Xunit;

namespace Tests
{
	/// <summary>J3, J4, J6, J17, J18 and the set design ops, through the panels of the player's scenes.</summary>
	public class PanelTests : EngineTest
	{
		string data;

		/// <summary>Builds an app's main scene (product Diorama or Diorama UI) from a laid-out player folder, as the player starts it.</summary>
		void Open(string product)
		{
			data ??= PlayerFolder.LayOut(Path.Combine(temp, "player"));
			Host.Reset();
			Program.Start(product, Path.Combine(data, "..", product + "_Data"));
			Host.LoadSceneNow(UIState.MAIN_SCENE_NAME);
			Host.Frames(3);
		}

		static TimelineStage Stage => UIState.Instance.stage;

		[Fact]
		public void J17ATemplateOpensFromTheTemplateMenu()
		{
			Open(Startup.PrimaryUIProductName);
			Script("ui Canvas/Title/Button Templates", "wait 10", "ui Canvas/New Scene/Templates/Template(Clone)", "wait 10", "ui Canvas/Editing/Button Stickers", "wait 60");
			Assert.Equal(UIState.State.Editing, UIState.Instance.state);
			Assert.True(Stage.timeline.HasProp("cat"));
			Assert.NotNull(Stage.transform.Find("cat-1"));
		}
	}
}
