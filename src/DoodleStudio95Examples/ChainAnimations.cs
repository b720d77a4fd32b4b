/*
 * Plays the m_Animations assets one after another on the required DoodleAnimator, waiting on
 * PlayAndPauseAt(0) for each, and wraps to the first when m_Loop is set.
 */
using System.Collections;
using DoodleStudio95;
using UnityEngine;

namespace DoodleStudio95Examples
{
	[RequireComponent(typeof(DoodleAnimator))]
	public class ChainAnimations : MonoBehaviour
	{
		[Header("Settings")]
		public bool m_PlayOnStart = true;
		public bool m_Loop = true;
		public DoodleAnimationFile[] m_Animations;

		private void Start()
		{
			if (m_PlayOnStart)
			{
				Play();
			}
		}

		private IEnumerator PlaySequence()
		{
			DoodleAnimator animator = GetComponent<DoodleAnimator>();

			int i = 0;
			// With an empty array the loop never runs and the animator is stopped at once.
			while (i < m_Animations.Length)
			{
				animator.ChangeAnimation(m_Animations[i]);
				yield return animator.PlayAndPauseAt(0);

				++i;
				if (i >= m_Animations.Length && m_Loop)
				{
					i = 0;
				}
			}
			animator.Stop();
		}

		public void Play()
		{
			// Stopping any running sequence first keeps a second Play call from driving the
			// animator twice.
			StopAllCoroutines();
			StartCoroutine(PlaySequence());
		}
	}
}
