/*
 * Drives a browsing screen over a list of timeline results: it wires its button listeners on
 * enable, strips them on disable, and tracks a current index into the results. It opens and closes
 * the link, code, credits and details popups around that index. One frame after enabling, it finds
 * the stage and subscribes to its DidLoadTimeline event, which fills the credits text. Stepping
 * older or newer moves the index, fades in the loading sign and then starts a new timeline on the
 * stage, and reports through OnCanViewOlderNewer whether each direction is still possible.
 * RequestScenes only locates the stage and logs a warning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Diorama
{
	public class SceneBrowser : MonoBehaviour
	{
		public GameObject ItemPrefab;
		public Transform ItemParent;

		public GameObject SceneDetailsPopup;
		public RawImage SceneDetailsThumbnail;
		public Button SceneDetailsEditOrViewButton;
		public Button SceneDetailsClose;
		public Button ButtonEdit;
		public Button ButtonFullscreen;
		public Button ButtonURL;
		public GameObject linkDialog;
		public TMP_InputField linkInputField;
		public GameObject codeDialog;
		public Button OpenCodeEnterButton;
		public TMP_InputField codeInputField;
		public Button AcceptCodeButton;

		[UnityEngine.Serialization.FormerlySerializedAs("ButtonCopyLink")]
		public Button OpenLinkButton;
		public TMP_Text linkClipboardMessage;
		public GameObject noResultsDialog;
		public CanvasGroup loadingGroup;
		public Button ButtonReport;
		public GameObject creditsDialog;
		public TMP_Text creditsText;
		public Button ButtonCredits;

		/// <summary>
		/// Set while the details popup shows a result; when null, OnEditOrView does nothing.
		/// </summary>
		TimelineResult? showingSceneDetails;
		public Action<string> OnLoadTimeline;

		/// <summary>
		/// Index into timelineResults, where 0 is the newest and higher values are older. Handlers
		/// compare it against Count before indexing, because the list can be empty.
		/// </summary>
		int currentIndex;
		List<TimelineResult> timelineResults = new List<TimelineResult>();

		TimelineStage stage;
		FadeOutUI fadeOutUI;

		void OnEnable()
		{
			fadeOutUI = FindObjectOfType<FadeOutUI>();
			// Every listener added here is removed with RemoveAllListeners in OnDisable, so
			// repeated enable/disable cycles never stack duplicate handlers.
			SceneDetailsEditOrViewButton.onClick.AddListener(OnEditOrView);
			SceneDetailsClose.onClick.AddListener(OnCloseDetails);
			ButtonFullscreen.onClick.AddListener(() =>
			{
				Analytics.UsedButtonBrowseFullscreen();
				fadeOutUI.ForceFullscreen();
				linkDialog.SetActive(false);
			});
			ButtonEdit.onClick.AddListener(EditCurrentScene);
			ButtonURL.onClick.AddListener(() =>
			{
				Analytics.UsedButtonBrowseGetLink();
				ShowLink();
			});

			OpenLinkButton.onClick.AddListener(() =>
			{
				if (linkShownFromPublishing)
				{
					Analytics.OpenedOwnURLAfterPublish();
				}
				else
				{
					Analytics.OpenedBrowseURL();
				}
				OpenLinkInBrowser();
			});

			OpenCodeEnterButton.onClick.AddListener(() =>
			{
				Analytics.UsedButtonBrowseEnterCode();
				linkDialog.SetActive(false);
				codeDialog.SetActive(true);

				// The code field is prefilled with the current result's guid only when the index
				// points at an existing result.
				if (currentIndex < timelineResults.Count)
				{
					codeInputField.text = timelineResults[currentIndex].guid;
				}
			});

			ButtonReport.onClick.AddListener(() =>
			{
				// Reporting is a no-op when there is no current result.
				if (currentIndex >= timelineResults.Count)
				{
					return;
				}
				ClosePopups();
				Analytics.UsedButtonBrowseReport(timelineResults[currentIndex].guid);
				var dialog = FindObjectOfType<UIState>().confirmDialog;
				// Choosing "Yes" reuses the same dialog for an acknowledgement with a single OK
				// button; only the analytics call above records the report.
				dialog.Show("Report this scene for inappropriate content?", "No", () =>
				{
					dialog.Hide();
				}, "Yes", () =>
				{
					dialog.Show("The scene has been reported and we'll take a look as soon as possible.", "OK");
				});
			});

			ButtonCredits.onClick.AddListener(() => {
				ClosePopups();
				creditsDialog.SetActive(true);
			});

			// Initialize defers the stage lookup and subscription by one frame, so stage stays
			// null until then.
			StartCoroutine(Initialize());
			creditsText.text = "";
			linkDialog.SetActive(false);
			noResultsDialog.SetActive(false);
			loadingGroup.alpha = 0;
		}
		
		void OnDisable()
		{
			noResultsDialog.SetActive(false);
			SceneDetailsEditOrViewButton.onClick.RemoveAllListeners();
			SceneDetailsClose.onClick.RemoveAllListeners();
			ButtonFullscreen.onClick.RemoveAllListeners();
			ButtonEdit.onClick.RemoveAllListeners();
			ButtonURL.onClick.RemoveAllListeners();
			OpenLinkButton.onClick.RemoveAllListeners();
			ButtonReport.onClick.RemoveAllListeners();
			ButtonCredits.onClick.RemoveAllListeners();

			OpenCodeEnterButton.onClick.RemoveAllListeners();
			AcceptCodeButton.onClick.RemoveAllListeners();
			OnCloseDetails();
			// The stage can still be unset if the object is disabled before Initialize resumes, so
			// the unsubscribe is guarded.
			if (stage)
			{
				stage.DidLoadTimeline -= StageDidLoadTimeline;
			}
		}

		private IEnumerator Initialize()
		{
			yield return null;
			stage = FindObjectOfType<UIState>().stage;
			stage.DidLoadTimeline += StageDidLoadTimeline;
		}

		void StageDidLoadTimeline(string guid)
		{
			Analytics.SawBrowseScene();
			// A null or empty credits string is replaced with a placeholder message.
			creditsText.text = stage.timeline.GetCredits();
			if (string.IsNullOrEmpty(creditsText.text))
			{
				creditsText.text = "No credits found...";
			}
		}
		
		void OnEditOrView()
		{
			if (showingSceneDetails != null)
			{
				OnLoadTimeline?.Invoke(showingSceneDetails.Value.guid);
			}
		}

		void OnCloseDetails()
		{
			showingSceneDetails = null;
			SceneDetailsPopup.SetActive(false);
		}

		public void ClosePopups()
		{
			codeDialog.SetActive(false);
			linkDialog.SetActive(false);
			creditsDialog.SetActive(false);
			FindObjectOfType<UIState>().confirmDialog.Hide();
			// Resetting the flag makes a later link open count as a browse event rather than a
			// post-publish one.
			linkShownFromPublishing = false;
		}

		public void ShowLink()
		{
			ShowLink(false);
		}

		/// <summary>
		/// Toggles the link dialog. If it is closed and there is no current result, it stays closed
		/// and the method returns before updating the flag. Otherwise the flag takes the passed
		/// value, so closing the dialog with the default clears it.
		/// </summary>
		public void ShowLink(bool shownByPublishing = false)
		{
			codeDialog.SetActive(false);
			if (linkDialog.activeSelf)
			{
				linkDialog.SetActive(false);
			}
			else
			{
				if (currentIndex >= timelineResults.Count)
				{
					return;
				}
				linkDialog.SetActive(true);
			}

			linkShownFromPublishing = shownByPublishing;
		}

		public void ShowCodeInput()
		{
			linkDialog.SetActive(false);
		}

		void OpenLinkInBrowser()
		{
			// Only text starting with "http" is opened, which also admits https links.
			if (linkInputField.text != null && linkInputField.text.StartsWith("http"))
			{
				Application.OpenURL(linkInputField.text);
			}
		}

		void CopyLink()
		{
			CopyToClipboard(linkInputField.text);
			// Cancelling first lets a repeated copy restart the animation: the message springs
			// from 0.9 to full scale over 1.5s while its alpha fades from 1 to 0 over 2s.
			LeanTween.cancel(linkClipboardMessage.gameObject);
			linkClipboardMessage.transform.localScale = Vector3.one * 0.9f;
			LeanTween.scale(linkClipboardMessage.gameObject, Vector3.one, 1.5f).setEaseOutElastic();
			LeanTween.value(linkClipboardMessage.gameObject, 1f, 0f, 2f).setOnUpdate((float v) =>
			{
				linkClipboardMessage.alpha = v;
			}).setEaseInCirc();
		}

		public static void CopyToClipboard(string s)
		{
			// A throwaway TextEditor's SelectAll and Copy put the string on the system clipboard.
			TextEditor te = new TextEditor();
			te.text = s;
			te.SelectAll();
			te.Copy();
		}

		void LoadCurrentScene(string forceShowGUID = null)
		{
			if (currentIndex >= timelineResults.Count)
			{
				return;
			}

			var item = timelineResults[currentIndex];

			// If the requested guid is already the current item, the fade and reload are skipped
			// and the loaded-timeline handler runs directly, refreshing the credits.
			if (!string.IsNullOrEmpty(forceShowGUID) && item.guid == forceShowGUID)
			{
				StageDidLoadTimeline(item.guid);
				return;
			}

			ClosePopups();
			// The loading sign fades to full opacity over 0.1s, and only after the fade does the
			// stage start a new timeline.
			FadeLoadingSign(1f, () =>
			{
				stage.StartNewTimeline(false);
			});

			Debug.LogWarning("SceneBrowser.LoadCurrentScene called but SERVER_ENABLED is false.");
		}

		void EditCurrentScene()
		{
			var uiState = FindObjectOfType<UIState>();
			uiState.ChangeState(UIState.State.Editing);
			Analytics.UsedButtonBrowseRemixScene();
			Analytics.FinishedUsingBrowseScreen();
			// The remixing flag is set after the state change, and then the stage is told to
			// remix.
			uiState.remixingScene = true;
			stage.OnRemixScene();
			ClosePopups();
		}

		internal bool CanViewOlderScene()
		{
			// With 3 results and index 1, older is possible (1 < 2) and so is newer (1 > 0); at
			// index 2 only newer remains.
			return currentIndex < timelineResults.Count - 1;
		}
		internal bool CanViewNewerScene()
		{
			return currentIndex > 0;
		}

		public void NextOlderScene()
		{
			// The index is not bounded here; LoadCurrentScene returns early once it reaches the
			// end of the list.
			currentIndex += 1;
			LoadCurrentScene();
			NotifyOlderNewer();
			ClosePopups();
		}

		public void PrevNewerScene()
		{
			if (currentIndex > 0)
			{
				currentIndex -= 1;
				LoadCurrentScene();
				NotifyOlderNewer();
				ClosePopups();
			}
		}

		void NotifyOlderNewer()
		{
			// The arguments are passed in the order (canViewOlder, canViewNewer).
			OnCanViewOlderNewer?.Invoke(CanViewOlderScene(), CanViewNewerScene());
		}

		class SceneResult
		{
			public string guid;
			public string author;
		}

		public enum Mode
		{
			Mine,
			Recent,
			Featured
		}

		public void RequestScenes(Mode mode, bool showLinkAfterLoad = false, string forceShowGUID = null)
		{
			// The stage is looked up here if Initialize has not yet set it.
			if (!stage)
			{
				stage = FindObjectOfType<TimelineStage>();
			}
			Debug.LogWarning("SceneBrowser.RequestScenes called, but no SERVER_ENABLED");
		}

		void FadeLoadingSign(float value, Action cb = null)
		{
			LeanTween.cancel(loadingGroup.gameObject);
			// The fade tweens from the current alpha to the target over 0.1s, cancelling any
			// earlier fade first so two tweens never fight over the alpha. The callback runs on
			// completion.
			LeanTween.value(loadingGroup.gameObject, loadingGroup.alpha, value, 0.1f).setOnUpdate((float val) =>
			{
				loadingGroup.alpha = val;
			}).setOnComplete(() => {
				cb?.Invoke();
			});
		}

		/// <summary>
		/// True while the link dialog was opened by publishing; it decides which analytics event
		/// the open-link button sends.
		/// </summary>
		bool linkShownFromPublishing = false;
		internal Action<bool, bool> OnCanViewOlderNewer;
	}
}
