/*
 * Steps the TimelineStage on the same GameObject through its keyframes on a timer while playing,
 * wrapping from the last keyframe back to the first. The timer restarts on Play, Pause and
 * whenever the stage loads a timeline.
 */
using UnityEngine;

namespace Diorama
{
	public class TimelinePlayer : MonoBehaviour
	{
		public  float          TimePerKeyframe = 1;
		private float          time;
		private TimelineStage  _stage;
		private bool           playing;

		public bool Animate = false;

		private void OnEnable() {
			_stage               =  GetComponent<TimelineStage>();
			_stage.DidLoadTimeline += OnStageLoadedTimeline;
		}

		private void OnDisable() {
			_stage.DidLoadTimeline -= OnStageLoadedTimeline;
		}

		private void OnStageLoadedTimeline(string guid) {
			time = 0;
		}

		public void SetPlaying(bool playing) {
			if (playing) {
				Play();
			} else {
				Pause();
			}
		}

		public void Play() {
			if (playing)
				return;
			time    = 0;
			playing = true;
		}

		public void Pause() {
			if (!playing)
				return;
			time    = 0;
			playing = false;
		}

		private void AdvanceFrame() {
			var index = _stage.CurrentKeyframeIndex();
			index++;
			if (index >= _stage.GetNumKeyframes()) {
				index = 0;
			}

			// Only forward steps may tween; the wrap to keyframe 0 jumps.
			_stage.SetCurrentKeyframe(index, index != 0 && Animate);
		}

		void Update() {
			if (playing && _stage.GetNumKeyframes() > 1 && !_stage.IsTweening()) {
				time += Time.deltaTime;

				// Catches up: with TimePerKeyframe 1 and 2.5 seconds pending it advances twice and
				// keeps 0.5.
				while (time > TimePerKeyframe) {
					time -= TimePerKeyframe;
					AdvanceFrame();
				}
			}
		}
	}
} // end namespace
