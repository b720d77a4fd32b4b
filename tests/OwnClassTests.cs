/*
 * Checks two routines that need no scene. Reading a version-0 timeline from JSON upgrades it to
 * version 2 and clears the remix chain, the authors and the filter id. The placer's scale clamp
 * reads its limits from a GameSettings file in the data folder's Resources.
 */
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
		public void AnOldTimelineIsUpgraded()
		{
			var json = "{\"version\":0,\"remixChain\":[\"x\"],\"props\":[{\"name\":\"cat\",\"prop\":{\"mode\":1,\"author\":\"ann\"}}],"
				+ "\"keyframes\":[{\"backgroundAuthor\":\"bob\",\"setDesignState\":{\"filterId\":\"sepia\"}}]}";
			var timeline = TimelineSerialization.FromJSON(json);
			Assert.Equal(2, timeline.version);
			Assert.Empty(timeline.remixChain);
			Assert.Equal("", timeline.GetProp("cat").author);
			Assert.Equal("", timeline.keyframes[0].backgroundAuthor);
			Assert.Equal(SetDesign.State.DEFAULT.filterId, timeline.keyframes[0].setDesignState.filterId);
		}

		[Fact]
		public void ClampScaleKeepsTheRatioInsideTheLimits()
		{
			Directory.CreateDirectory(Path.Combine(Application.dataPath, "Resources"));
			// With limits of 0.1 to 2, (8, 2) is cut by a factor of 4 to (2, 0.5), and (0.01,
			// 0.02) is raised by a factor of 5 to (0.05, 0.1), keeping the ratio; a scale already
			// inside the limits is unchanged.
			File.WriteAllText(Path.Combine(Application.dataPath, "Resources", "GameSettings.json"),
				"{\"MinimumScale\":{\"x\":0.1,\"y\":0.1},\"MaximumScale\":{\"x\":2,\"y\":2},\"MinimumScaleRGBD\":1,\"MaximumScaleRGBD\":3}");
			Assert.Equal(new Vector3(2f, 0.5f, 1f), PropPlacer.ClampScale(new Vector3(8f, 2f, 1f)));
			Assert.Equal(new Vector3(0.05f, 0.1f, 1f), PropPlacer.ClampScale(new Vector3(0.01f, 0.02f, 1f)));
			Assert.Equal(new Vector3(0.6f, 0.3f, 1f), PropPlacer.ClampScale(new Vector3(0.6f, 0.3f, 1f)));
			Assert.Equal(new Vector3(3f, 3f, 1f), PropPlacer.ClampScale(new Vector3(5f, 5f, 1f), new Vector3(5f, 5f, 1f), true));
		}
	}
}
