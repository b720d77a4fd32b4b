/*
 * Writes value to PlayerPrefs under prefName each frame it differs from the last written value,
 * and skips all work while the name is blank.
 */
using UnityEngine;

public class PrefTester : MonoBehaviour
{
    public int value;
    int lastValue;
    public string prefName;

    void Update()
    {
        if (string.IsNullOrWhiteSpace(prefName))
            return;

        if (lastValue != value)
        {
            PlayerPrefs.SetInt(prefName, value);
            lastValue = value;
            Debug.Log(prefName + " -> " + value);
        }
    }
}
