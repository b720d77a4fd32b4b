/*
 * Fades a UI object's CanvasGroup alpha with LeanTween: from 0 to 1 whenever it is enabled, and
 * from its current alpha down to 0 before deactivating it. Each fade first cancels the object's
 * running tweens, so an interrupted fade-out cannot disable the object after a fade-in.
 */
using UnityEngine;

namespace Diorama
{
	public class AnimActive : MonoBehaviour
	{
		public Mode mode;
		public float time = 0.3f;

		private CanvasGroup _canvasGroup;
		private CanvasGroup canvasGroup
		{
			get {
				if (!_canvasGroup)
					_canvasGroup = gameObject.GetComponent<CanvasGroup>();
				return _canvasGroup;
			}
		}

		private void OnEnable()
		{
			FadeInAndSetActive();
		}

		public void FadeInAndSetActive()
		{
			gameObject.SetActive(true);
			LeanTween.cancel(gameObject);
			LeanTween.value(gameObject, 0, 1, time).setOnUpdate((float v) => { canvasGroup.alpha = v; });
		}

		public void FadeOutAndSetInactive()
		{
			LeanTween.cancel(gameObject);
			LeanTween.value(gameObject, canvasGroup.alpha, 0, time).setOnUpdate((float v) => { canvasGroup.alpha = v; })
				.setOnComplete(() => { 
					gameObject.SetActive(false); 
				});
		}

		public enum Mode
		{
			Fade
		}
	}
}
