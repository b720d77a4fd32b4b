/*
 * Plays an intro clip once, then switches to a looping clip. Its loudness and low-pass filter
 * follow UIState changes and the fullscreen mode of FadeOutUI.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

namespace Diorama
{
	[RequireComponent(typeof(AudioSource))]
	public class IntroSong : MonoBehaviour
	{
		public AudioClip introClip; // audio clip upto point where we loop around
		public AudioClip loopClip; // the looping part that continues forevah
		public float masterVolume = 1f;
		public float startDelay = 0.5f;
		public bool playAtStart = false;
		private float volume = 1f;
		private bool playing = false;

		public AudioLowPassFilter filter;
		private UIState uiState;
		private FadeOutUI fadeOutUI;

		void Start()
		{
			uiState = FindObjectOfType<UIState>();
			fadeOutUI = FindObjectOfType<FadeOutUI>();
			uiState.OnStateChanged += OnStateChange;
			fadeOutUI.OnFullscreenModeChange += (fullscreen) => { OnStateChange(uiState.state); };
			if (playAtStart)
			{
				Play();
			}
		}

		/// <summary>
		/// Title starts playback at full volume, browsing-type states play at 0.6 with the filter
		/// on, and other states are silent. Outside Autoplay, fullscreen mutes the music. Example:
		/// masterVolume 0.5 in Browsing gives 0.3.
		/// </summary>
		void OnStateChange(UIState.State state)
		{
			float newVolume = 0;
			bool filterEnabled = false;

			switch (state)
			{
				case UIState.State.Title:
					Play();
					newVolume = 1f;
					break;
				case UIState.State.Browsing:
				case UIState.State.NewSceneMenu:
				case UIState.State.Autoplay:
				case UIState.State.Credits:
					newVolume = 0.6f;
					filterEnabled = true;
					break;
				default:
					newVolume = 0f;
					break;
			}
			if (state != UIState.State.Autoplay)
			{
				if (fadeOutUI.fullscreen)
				{
					newVolume = 0f;
				}
			}
			filter.enabled = filterEnabled;
			SetVolume(newVolume);
		}

		public void Play()
		{
			if (!playing)
			{
				StartCoroutine(PlaySequence());
			}
		}

		IEnumerator PlaySequence()
		{
			// This is never set back to false, so the sequence starts at most once per component.
			playing = true;

			yield return new WaitForSecondsRealtime(startDelay);

			AudioSource src = GetComponent<AudioSource>();
			src.clip = introClip;
			src.volume = volume;
			src.loop = false;
			src.PlayOneShot(introClip);

			// Real-time waits ignore Time.timeScale, so the loop still takes over after the
			// intro's length while the game is paused.
			yield return new WaitForSecondsRealtime(introClip.length);

			src.clip = loopClip;
			src.volume = volume;
			src.loop = true;
			src.Play();
		}

		public void SetVolume(float v)
		{
			// Stores the scaled value so that a PlaySequence still waiting applies the latest
			// volume when it starts the clips.
			GetComponent<AudioSource>().volume = volume = v * masterVolume;
		}
	}
}
