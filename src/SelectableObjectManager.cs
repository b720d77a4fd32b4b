/*
 * Tracks the single selected SelectableObject. On first access, the instance getter creates a
 * manager GameObject if none exists, and OnEnable makes the most recently enabled manager the
 * instance.
 */
using UnityEngine;

public class SelectableObjectManager : MonoBehaviour
{
    static SelectableObjectManager _instance;
    public static SelectableObjectManager instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("Selectable Object Manager");
                _instance = go.AddComponent<SelectableObjectManager>();
            }

            return _instance;
        }
    }

    public SelectableObject currentSelectedObject;

    private void OnEnable()
    {
        _instance = this;
    }

    public void Select(SelectableObject obj)
    {
        if (currentSelectedObject)
            currentSelectedObject.OnUnselected();

        currentSelectedObject = obj;
    }

    public void Unselect(SelectableObject obj)
    {
        // Clears the selection whatever object is passed in.
        currentSelectedObject = null;
    }
}
