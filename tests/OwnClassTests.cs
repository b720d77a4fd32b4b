using System.Collections.Generic;
using System.IO;
using Diorama;
using UnityEngine;
using Keyframe = Diorama.Keyframe;
using Xunit;

namespace Tests
{
	public class OwnClassTests : EngineTest
	{
		[Fact]
		public void TimelineSurvivesAJsonRoundTrip()
		{
			var timeline = new Timeline { userId = "me" };
			timeline.SetProp("cat", new Diorama.Prop { mode = Diorama.Prop.Mode.WebP, videoURL = "http://media.giphy.com/media/cat01/giphy.webp", author = "ann" });
			var state = new PropState("g1", "cat");
			state.transformState.position = new Vector3(1f, 2f, 3f);
			state.SetLocked(true);
			timeline.keyframes.Add(new Keyframe { propStates = new List<PropState> { state }, backgroundAuthor = "bob" });

			var back = TimelineSerialization.FromJSON(TimelineSerialization.ToJSON(timeline));

			Assert.Equal(2, back.version);
			Assert.Equal("ann", back.GetProp("cat").author);
			Assert.Equal(Diorama.Prop.Mode.WebP, back.GetProp("cat").mode);
			var kf = Assert.Single(back.keyframes);
			Assert.Equal("bob", kf.backgroundAuthor);
			Assert.True(kf.propStates[0].IsLocked());
			Assert.Equal(new Vector3(1f, 2f, 3f), kf.propStates[0].transformState.position);
		}

		[Fact]
		public void AnOldTimelineIsUpgraded()
		{
			var json = "{\"version\":0,\"remixChain\":[\"x\"],\"props\":[{\"name\":\"cat\",\"prop\":{\"mode\":1,\"author\":\"ann\"}}],"
				+ "\"keyframes\":[{\"backgroundAuthor\":\"bob\",\"setDesignState\":{\"filterId\":\"sepia\"}}]}";
			var timeline = TimelineSerialization.FromJSON(json);
			Assert.Equal(3, timeline.version);
			Assert.Empty(timeline.remixChain);
			Assert.Equal("", timeline.GetProp("cat").author);
			Assert.Equal("", timeline.keyframes[0].backgroundAuthor);
			Assert.Equal(SetDesign.State.DEFAULT.filterId, timeline.keyframes[0].setDesignState.filterId);
		}

		[Fact]
		public void ClampScaleKeepsTheRatioInsideTheLimits()
		{
			Directory.CreateDirectory(Path.Combine(Application.dataPath, "Resources"));
			File.WriteAllText(Path.Combine(Application.dataPath, "Resources", "GameSettings.json"),
				"{\"MinimumScale\":{\"x\":0.1,\"y\":0.1},\"MaximumScale\":{\"x\":2,\"y\":2},\"MinimumScaleRGBD\":1,\"MaximumScaleRGBD\":3}");
			Assert.Equal(new Vector3(2f, 0.5f, 1f), PropPlacer.ClampScale(new Vector3(8f, 2f, 1f)));
			Assert.Equal(new Vector3(0.05f, 0.1f, 1f), PropPlacer.ClampScale(new Vector3(0.01f, 0.02f, 1f)));
			Assert.Equal(new Vector3(0.6f, 0.3f, 1f), PropPlacer.ClampScale(new Vector3(0.6f, 0.3f, 1f)));
			Assert.Equal(new Vector3(3f, 3f, 1f), PropPlacer.ClampScale(new Vector3(5f, 5f, 1f), new Vector3(5f, 5f, 1f), true));
		}

		[Fact]
		public void ProcessUtilsReturnsTheExitCodeAndStopsOnExit()
		{
			var lines = new List<string>();
			Assert.Equal(3, ProcessUtils.Run("sh", "-c \"echo one; echo two >&2; exit 3\"", line => { lines.Add(line); return ProcessUtils.Operation.Continue; }));
			Assert.Contains("one", lines);
			Assert.Contains("two", lines);
			var watch = System.Diagnostics.Stopwatch.StartNew();
			int code = ProcessUtils.Run("sh", "-c \"echo go; exec sleep 20\"", line => ProcessUtils.Operation.Exit);
			Assert.NotEqual(0, code);
			Assert.True(watch.Elapsed.TotalSeconds < 10);
		}
	}
}
