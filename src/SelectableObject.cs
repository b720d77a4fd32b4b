/*
 * Uses Unity's mouse messages to track hover over this object and raise UnityEvents on hover and
 * selection. Selection is routed through SelectableObjectManager, which holds one selected object
 * at a time.
 */
using UnityEngine;
using UnityEngine.Events;

public class SelectableObject : MonoBehaviour
{
    public UnityEvent onHoverEnter, onHoverExit, onSelect, onUnselect;

    bool hover = false;

    public bool toggle = false;

    bool selected = false;

    private void Update()
    {
        // A left-click while the pointer is over the object selects it.
        if (hover)
            if (Input.GetMouseButtonDown(0))
                OnSelected();
    }

    void OnMouseEnter()
    {
        this.hover = true;

        // While selected, hover events are not raised, but the hover flag is still updated.
        if (selected)
            return;

        if (onHoverEnter != null)
            onHoverEnter.Invoke();
    }

    void OnMouseExit()
    {
        this.hover = false;

        if (selected)
            return;

        if (onHoverExit != null)
            onHoverExit.Invoke();
    }

    internal virtual void OnSelected()
    {
        // Clicking an object that is already selected unselects it only when toggle is set;
        // otherwise the click does nothing.
        if (selected)
        {
            if (toggle)
                OnUnselected();
            return;
        }

        if (onSelect != null)
            onSelect.Invoke();

        // The manager unselects the previous object here, so that object's onUnselect fires after
        // this object's onSelect.
        SelectableObjectManager.instance.Select(this);
        selected = true;
    }

    internal virtual void OnUnselected()
    {
        if (onUnselect != null)
            onUnselect.Invoke();

        SelectableObjectManager.instance.Unselect(this);
        selected = false;
    }
}
