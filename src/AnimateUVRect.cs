/*
 * Scrolls a RawImage's UV rectangle diagonally over time. Each enable picks a random start offset,
 * and the rect keeps a fixed square size.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RawImage))]
[ExecuteInEditMode]
public class AnimateUVRect : MonoBehaviour
{
    public float size = 0.05f;
    public float speed = 0.5f;

    RawImage rawImage;
    Vector2 offset;

    void OnEnable()
    {
        rawImage = GetComponent<RawImage>();
        offset = new Vector2(Random.value, Random.value);
    }

    void Update()
    {
        var rect = rawImage.uvRect;
        var phase = Time.time * speed;
        // The phase wraps into 0 to 1, so with speed 0.5 at 3 seconds both axes shift by 0.5.
        rect.center = offset + new Vector2(phase % 1.0f, phase % 1.0f);
        rect.size = Vector2.one * size;
        rawImage.uvRect = rect;
    }
}
