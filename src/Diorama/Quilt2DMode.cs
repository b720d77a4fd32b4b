/*
 * Chooses between the Holoplay's flat 2D preview and its 3D rendering. OnEnable finds a Holoplay,
 * on this object or anywhere in the scene, and sets force2D when the current quality level is
 * named "2D" or the --2d argument is given. Start waits one frame and then applies the chosen
 * mode.
 */
using System.Collections;
using UnityEngine;
using LookingGlass;

namespace Diorama
{
	public class Quilt2DMode : MonoBehaviour
	{
		public Holoplay holoplay;
		public Camera mainCam;
		public Camera uiCam;
		private float originalUICamDepth;
		internal bool force2D;

		private void OnEnable()
		{
			if (!holoplay)
				holoplay = GetComponent<Holoplay>();

			if (!holoplay)
				holoplay = FindObjectOfType<Holoplay>();

			if (!holoplay)
				return;

			force2D = false;
			if (uiCam)
				originalUICamDepth = uiCam.depth;

			int qualityLevel = QualitySettings.GetQualityLevel();
			// The bounds check keeps an out-of-range quality index from throwing.
			if (qualityLevel < QualitySettings.names.Length && QualitySettings.names[qualityLevel] == "2D")
			{
				Debug.Log("forcing 2D mode because we have the Quality setting is set to '2D'");
				force2D = true;
			}
			else
				force2D = false;

			if (Startup.HasCommandLineArgCaseInsensitive("--2d"))
				force2D = true;

			holoplay.preview2D = force2D;
		}

		private IEnumerator Start()
		{
			yield return null;

			// With no Holoplay found, OnEnable set nothing up.
			if (!holoplay)
				yield break;

			if (force2D)
				Set2DMode();
			else
				Set3DMode();
		}

		internal void Set2DMode()
		{
			holoplay.preview2D = true;

			if (uiCam)
			{
				uiCam.enabled = true;
				// Depth 10 draws the UI camera after lower-depth cameras; Set3DMode restores the
				// depth saved in OnEnable.
				uiCam.depth = 10;
			}

			if (mainCam)
			{
				mainCam.enabled = true;
			}
		}

		internal void Set3DMode()
		{
			holoplay.preview2D = false;

			if (uiCam)
			{
				uiCam.depth = originalUICamDepth;
			}
		}
	}
}
