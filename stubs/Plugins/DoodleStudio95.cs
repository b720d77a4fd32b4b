// Stand-in for the DoodleStudio95 asset: DoodleAnimationFile (frames and a frame rate) and DoodleAnimator, which shows the frames on its renderer.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DoodleStudio95
{
	public class DoodleAnimationFile : ScriptableObject
	{
		public List<Texture2D> frames = new List<Texture2D>();
		public float framesPerSecond = 8f;

		public int Length
		{
			get { return frames.Count; }
		}
	}

	public class DoodleAnimator : MonoBehaviour
	{
		public DoodleAnimationFile File;
		Coroutine playing;
		MaterialPropertyBlock block;

		public int CurrentFrame { get; private set; }

		/// <summary>Switches to another animation, shown from its first frame.</summary>
		public void ChangeAnimation(DoodleAnimationFile file)
		{
			File = file;
			CurrentFrame = 0;
			Show();
		}

		/// <summary>Plays on from the current frame and pauses on reaching the given frame; the result ends then.</summary>
		public Coroutine PlayAndPauseAt(int frame)
		{
			Pause();
			playing = StartCoroutine(PlayUntil(frame));
			return playing;
		}

		public void Pause()
		{
			if (playing != null)
				StopCoroutine(playing);
			playing = null;
		}

		/// <summary>Stops playing and goes back to the first frame.</summary>
		public void Stop()
		{
			Pause();
			CurrentFrame = 0;
			Show();
		}

		IEnumerator PlayUntil(int frame)
		{
			float elapsed = 0f;
			while (File != null && File.Length > 0)
			{
				yield return null;
				elapsed += Time.deltaTime;
				float step = 1f / Mathf.Max(File.framesPerSecond, 0.001f);
				if (elapsed < step)
					continue;
				elapsed -= step;
				CurrentFrame = (CurrentFrame + 1) % File.Length;
				Show();
				if (CurrentFrame == frame % File.Length)
					break;
			}
			playing = null;
		}

		void Show()
		{
			var r = GetComponent<Renderer>();
			if (r == null || File == null || File.Length == 0)
				return;
			if (block == null)
				block = new MaterialPropertyBlock();
			r.GetPropertyBlock(block);
			block.SetTexture("_MainTex", File.frames[Mathf.Clamp(CurrentFrame, 0, File.Length - 1)]);
			r.SetPropertyBlock(block);
		}
	}
}
