/*
 * Opens and closes a menu by running a coroutine that drives PopupAnimator components; the right
 * mouse button, Open, Close and Toggle all start it. Opening hides the optional stageAnimator and
 * waits 0.2 s before showing the menu's animators. Closing shows the stage again and hides the
 * animators at once. The menu stays active until no child animator is tweening, and then stays
 * active only if it is open. Each request stops all running coroutines first, so a newer request
 * cuts an older sequence off mid-way.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Linq;
using UnityEngine.EventSystems;

public class OpenMenu : MonoBehaviour
{
    public GameObject menu;

    public Selectable firstSelectedObject;

    public PopupAnimator stageAnimator;

    /// <summary>
    /// The flag is set before the coroutine starts, so MenuIsOpen reports the requested state even
    /// while the animation is still playing.
    /// </summary>
    bool open = false;

    Coroutine _currentCR;

    // Use this for initialization
    void Start()
    {
        menu.SetActive(false);
    }

	public bool MenuIsOpen => open;

	// Update is called once per frame
	void Update()
    {
        if (Input.GetMouseButtonDown(1))
        {
            if (open)
                Close();
            else
                Open();
        }
    }

    public void Open()
    {
        if (open)
            return;

        open = true;
        StopAllCoroutines();
        _currentCR = StartCoroutine(Sequence(open));
    }

    public void Close()
    {
        if (open == false)
            return;

        open = false;
        StopAllCoroutines();
        _currentCR = StartCoroutine(Sequence(open));
    }

    public void Toggle()
    {
        open = !open;
        StopAllCoroutines();
        _currentCR = StartCoroutine(Sequence(open));
    }

    bool IsMenuTweening()
    {
        var animators = menu.GetComponentsInChildren<PopupAnimator>();
        return animators.Any(a => a.IsTweening);
    }

    IEnumerator Sequence(bool bOpen)
    {
        if (stageAnimator)
        {
            if (bOpen)
            {
                stageAnimator.Hide();
                yield return new WaitForSeconds(.2f);
            }
            else
            {
                stageAnimator.Show();
            }
        }

        // Passing true includes inactive children, which are needed because a closed menu is
        // inactive.
        var animators = menu.GetComponentsInChildren<PopupAnimator>(true);
        Debug.Log("Toggling.." + bOpen);
        foreach (var anim in animators)
        {
            if (bOpen)
                anim.Show();
            else
                anim.Hide();
        }

        // The menu is activated before the wait, so hide tweens can play and IsMenuTweening, which
        // skips inactive children, can find the animators.
        menu.SetActive(true);
        while (IsMenuTweening())
            yield return 0;
        menu.SetActive(bOpen);
        _currentCR = null;
        if (firstSelectedObject && bOpen)
        {
            yield return new WaitForEndOfFrame();
            EventSystem.current.SetSelectedGameObject(firstSelectedObject.gameObject);
            // For an InputField, selection is followed by activation and by submit and click
            // events sent with a fresh PointerEventData.
            if (firstSelectedObject is InputField)
            {
                (firstSelectedObject as InputField).ActivateInputField();
                PointerEventData pd = new PointerEventData(EventSystem.current);
                (firstSelectedObject as InputField).OnSubmit(pd);
                (firstSelectedObject as InputField).OnPointerClick(pd);
                (firstSelectedObject as InputField).OnPointerClick(pd);
            }
            firstSelectedObject.Select();
            // bugfix work around
            firstSelectedObject.Select();
        }
    }
}
