// Stand-in for the Unity engine: Camera rendering: a render gives an image of the camera's background colour.
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	public sealed partial class Camera : Behaviour
	{
		public RenderTexture targetTexture { get; set; }

		/// <summary>Unity's default background colour for a new camera.</summary>
		public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0.019607844f);

		/// <summary>Renders into targetTexture (the screen when none): nothing is drawn, so the image is the background colour (unless the camera clears only depth or nothing).</summary>
		public void Render()
		{
			if (clearFlags == CameraClearFlags.Depth || clearFlags == CameraClearFlags.Nothing)
				return;
			Color32 c = backgroundColor;
			if (targetTexture != null)
				targetTexture.Fill(c);
			else
				RenderTexture.screenColor = c;
		}

#pragma warning disable CA2255
		[ModuleInitializer]
		internal static void HookRender()
		{
			Host.Render += RenderAll;
		}

		/// <summary>Each frame every enabled camera renders, as the player does.</summary>
		static void RenderAll()
		{
			foreach (var cam in FindObjectsOfType<Camera>())
				if (cam.enabled)
					cam.Render();
		}
	}
}
