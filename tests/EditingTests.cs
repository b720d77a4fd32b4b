using System.Collections.Generic;
using System.IO;
using System.Linq;
using Diorama;
using Player;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Xunit.Abstractions;

namespace Tests
{
	public class EditingTests : EngineTest
	{
		readonly ITestOutputHelper log;
		public EditingTests(ITestOutputHelper log) { this.log = log; }

		[Fact]
		public void Explore()
		{
			var data = PlayerFolder.LayOut(Path.Combine(temp, "player"));
			Host.Reset();
			Program.Start(Startup.PrimaryUIProductName, Path.Combine(data, "..", "Diorama_Data"));
			Host.LoadSceneNow(UIState.MAIN_SCENE_NAME);
			Host.Frames(3);
			Script("ui Canvas/Title/Button Templates", "wait 10", "ui Canvas/New Scene/Templates/Template(Clone)", "wait 900");
			var stage = UIState.Instance.stage;
			var cat = stage.transform.Find("cat-1");
			var sp = Camera.main.WorldToScreenPoint(cat.position);
			log.WriteLine("cat at " + sp + " state " + UIState.Instance.state + " placer " + UIState.Instance.placer.enabled);
			Script($"mouse {sp.x} {sp.y}", "wait 2");
			var res = new List<RaycastResult>();
			CustomInputModule.RaycastMouse(res);
			foreach (var r in res) log.WriteLine("hit " + r.gameObject.name + " " + r.gameObject.IsAncestorOf(stage.gameObject));
			var pd = CustomInputModule.current.GetPointerData();
			log.WriteLine("pd " + (pd == null ? "null" : pd.pointerPress + " used " + pd.used));
			Script("down 0", "wait 2", "up 0", "wait 2");
			log.WriteLine("selected " + string.Join(",", UIState.Instance.placer.SelectedProps.Select(p => p.name)));
		}
	}
}
