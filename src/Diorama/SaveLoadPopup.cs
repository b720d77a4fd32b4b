/*
 * Shows numbered save slots and turns a slot click into a confirmed save or load. Open activates
 * the popup, which makes OnEnable wire each child button to OnThumbnailClick, then sets the mode
 * and refreshes the header and thumbnails. A click asks for confirmation and passes the slot's
 * scene name to UIState.Do. Disabling the popup removes the button listeners.
 */
using UnityEngine;
using System.IO;
using System;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace Diorama
{
public class SaveLoadPopup : MonoBehaviour
{
	public GameObject PrevButton;
	public GameObject NextButton;
	public Transform ThumbnailParent;

	public TextMeshProUGUI PopupHeaderText;

	[TextArea] public string SaveText;
	[TextArea] public string LoadText;


	public enum Mode { None, New, Save, Load };


	Mode currentMode;

	Button[] slots;

	public void OpenLoadScreen()
    {
		Open(Mode.Load);
    }
	public void OpenSaveScreen()
    {
		Open(Mode.Save);
    }

	public void Open(Mode mode)
    {
		gameObject.SetActive(true);
		currentMode = mode;
		UpdateUI();
	}

	public void Paginate(int amount = 1)
	{
		UpdateUI();
	}
	
	public void Close()
    {
		gameObject.SetActive(false);
    }


	private void OnEnable()
    {
		slots = ThumbnailParent.GetComponentsInChildren<Button>();
		foreach (var b in slots)
		{
			b.onClick.RemoveAllListeners();
			// Listeners are cleared first so that enabling the popup again does not stack
			// handlers; each lambda passes its own button so the click can be mapped back to a
			// slot index.
			b.onClick.AddListener(()=>OnThumbnailClick(b));
		}
	}

	private void OnDisable()
    {
		foreach (var b in ThumbnailParent.GetComponentsInChildren<Button>())
		{
			b.onClick.RemoveAllListeners();
		}
	}

	internal void OnThumbnailClick(Button button)
	{
		if (!gameObject.activeSelf)
			return;

		var slot = slots != null ? Array.IndexOf(slots, button) : -1;
		if (slot == -1)
            return;

		// Button indices start at 0 but slots are numbered from 1: the second button, index 1,
		// maps to save_slot_2. That is the name UpdateUI uses for the second thumbnail, as long as
		// both child lists come back in the same order.
		slot++;
		var sceneName = $"save_slot_{slot}";
		if (currentMode == Mode.Load)
		{
			UIState.Instance.confirmDialog.Show(
				text: "Discard this scene and load a new one?", cancel: "No", () => {
					UIState.Instance.confirmDialog.Hide();
				},
				yes: "Yes", () => {
					UIState.Do(UIState.Op.SceneManagement, new UIState.Ops.SceneManagement() { mode = UIState.Ops.SceneManagement.Mode.Load, scene_name = sceneName });
					UIState.Instance.confirmDialog.Hide();
				}
			);
		}
		else if (currentMode == Mode.Save)
		{
			UIState.Instance.confirmDialog.Show(
				text: $"Save this scene to slot {slot}?", cancel: "No", () => {
					UIState.Instance.confirmDialog.Hide();
				},
				yes: "Yes", () => {
					UIState.Do(UIState.Op.SceneManagement, new UIState.Ops.SceneManagement() { mode = UIState.Ops.SceneManagement.Mode.Save, scene_name = sceneName });
					UIState.Instance.confirmDialog.Show("Scene saved!", "OK");
				}
			);
		}

		// The popup closes as soon as the dialog is shown, and the dialog's callbacks run later.
		// In None or New mode, a click only closes the popup.
		Close();
	}

	internal static string SceneName(int index)
    {
		return $"save_slot_{index}";
    }

	private void UpdateUI()
	{
		PrevButton.SetActive(false);
		NextButton.SetActive(false);

		var s = "";
		switch (currentMode)
		{
			case Mode.Save:
				s = SaveText;
				break;
			case Mode.Load:
				s = LoadText;
				break;
			default: 
				break;
		}
		this.PopupHeaderText.text = s;

		// Numbering starts at 1 to match the slot names built in OnThumbnailClick.
		var i = 1;
		var thumbnails = ThumbnailParent.GetComponentsInChildren<AssetListItem>();
		foreach (var thumbnail in thumbnails)
		{
			var path = TimelineStage.GetPortraitThumbnailPath(SceneName(i));
			var exists = File.Exists(path);
			// The image is hidden first, so a slot with no thumbnail file on disk shows no
			// picture.
			thumbnail.thumbnail.enabled = false;
			if (exists)
			{
				StartCoroutine(Diorama.TextureTools.loadLocalTexture(path, thumbnail.thumbnail, true));
			}
			thumbnail.GetComponentInChildren<TextMeshProUGUI>().text = i.ToString();
			i++;
		}
		
	}

}
}
