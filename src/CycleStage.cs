/*
 * Keeps one of the stages active and steps to the next one, wrapping around, when NextStage is
 * called or when Tab is pressed with useTab set.
 */
using UnityEngine;

public class CycleStage : MonoBehaviour
{
	public GameObject[] stages;
	public bool useTab;

	int selected;

	void OnEnable()
	{
		// If several stages start active, the last one wins; if none are active, selected keeps
		// its previous value, 0 at first.
		foreach (var s in stages)
		{
			if (s.activeSelf)
			{
				selected = System.Array.IndexOf(stages, s);
			}
		}

		for (int i = 0; i < stages.Length; i++)
		{
			stages[i].SetActive(i == selected);
		}
	}

	private void Update()
	{
		if (useTab && Input.GetKeyDown(KeyCode.Tab))
		{
			NextStage();
		}
	}

	public void NextStage()
	{
		selected = (int)Mathf.Repeat(selected + 1, stages.Length);
		for (int i = 0; i < stages.Length; i++)
		{
			stages[i].SetActive(i == selected);
		}
	}
}
