/*
 * Exposes a ScriptableObject asset named GameSettings from a Resources folder as a lazily loaded
 * singleton, and Instance is null if no such asset exists. Its fields hold the scale limits,
 * initial size jitter, search drag distance and spotlight offset.
 */
using UnityEngine;

namespace Diorama {
[CreateAssetMenu(menuName = "Diorama/GameSettings")]
public class GameSettings : ScriptableObject {
    static GameSettings _instance;
    public static GameSettings Instance {
        get {
            if (!_instance) {
                _instance = Resources.Load<GameSettings>("GameSettings");
            }
            return _instance;
        }
    }

    [Header("Editing")]
    public Vector2 MinimumScale = new Vector2(0.38f, 0.38f);
    public Vector2 MaximumScale = new Vector2(1.5f, 1.5f);
    public float RandomInitialSizeMin = 0.87f;
    public float RandomInitialSizeMax = 1.13f;

    [Header("Search")]
    public float SearchDragDistance = 0.5f;

    [Header("RBGD")]
    public float MinimumScaleRGBD = 2.05f;
    public float MaximumScaleRGBD = 7f;
    public Vector3 SpotlightOffset = new Vector3(2.5f, 3f, -2f);
}
}
