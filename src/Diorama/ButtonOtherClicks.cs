/*
 * Lets a right click submit the Button on the same object when RightClickAlsoClicks is set. Left
 * and middle clicks are left to the Button's own handling, and any other button does nothing here.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Diorama
{
    public class ButtonOtherClicks : MonoBehaviour, IPointerClickHandler
    {
        Button button;
        public bool RightClickAlsoClicks;

        void OnEnable()
        {
            button = GetComponent<Button>();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left
                || eventData.button == PointerEventData.InputButton.Middle)
            {
                // Allow normal button behavior
            }
            else if (eventData.button == PointerEventData.InputButton.Right)
            {
                if (RightClickAlsoClicks && button)
                {
                    // The flag is raised only for the duration of the submit, and finally lowers
                    // it even if a submit handler throws.
                    CustomInputModule.ForceRightClick = true;
                    try
                    {
                        ExecuteEvents.Execute(button.gameObject, eventData, ExecuteEvents.submitHandler);
                    }
                    finally
                    {
                        CustomInputModule.ForceRightClick = false;
                    }
                }
            }
        }
    }
}
