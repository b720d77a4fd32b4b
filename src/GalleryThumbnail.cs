/*
 * Animates three parts of a thumbnail with LeanTween: O shows them and P hides them. Show snaps
 * the back, bottom and image to tilted or shrunken poses and springs them home with elastic
 * easing, staggered by short delays. Hide tilts the back and image away over their set times.
 */
using UnityEngine;

[ExecuteInEditMode]
public class GalleryThumbnail : MonoBehaviour
{
    /// <summary>
    /// Start snapshots each part's current local pose. It throws if back, bottom or image is
    /// unassigned, because the constructor reads obj.transform.
    /// </summary>
    void Start()
    {
        tweenableBack = new TweenableObject(back);
        tweenableBottom = new TweenableObject(bottom);
        tweenableImage = new TweenableObject(image);
    }

    [System.Serializable]
    public struct TweenableObject
    {
        public GameObject gameObject;
        public Vector3 originalPosition;
        public Vector3 originalRotation;
        public Vector3 originalScale;

        public TweenableObject(GameObject obj)
        {
            gameObject = obj;
            originalPosition = obj.transform.localPosition;
            originalRotation = obj.transform.localEulerAngles;
            originalScale = obj.transform.localScale;
        }

        /// <summary>
        /// Writes the captured local position, rotation and scale back, undoing any tween left on
        /// the part.
        /// </summary>
        public void Reset()
        {
            gameObject.transform.localPosition = originalPosition;
            gameObject.transform.localEulerAngles = originalRotation;
            gameObject.transform.localScale = originalScale;
        }
    }

    public GameObject back;
    public GameObject bottom;
    public GameObject image;

    TweenableObject tweenableBack;
    TweenableObject tweenableBottom;
    TweenableObject tweenableImage;

    public bool debugPopupState;
    [Range(0f, 1f)]
    public float popup;

    public float popUpTime = 1.0f;
    public float backTime = 1.0f;
    public float bottomTime = 1.0f;
    public float imageTime = 1.0f;

    public float popDownTime = 0.5f;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.O))
        {
            Show();
        }

        if (Input.GetKeyDown(KeyCode.P))
        {
            Hide();
        }
    }

    void Show()
    {
        back.transform.localScale = new Vector3(0.78f, 0.78f, 1.0f);
        back.transform.localEulerAngles = new Vector3(-83f, 0, 0);
        LeanTween.rotateX(back, 0, backTime).setEaseOutElastic();
        // Scaling starts 0.1 s after the rotation and runs a little longer. With backTime 1, X
        // scale takes 1.15 s and Y scale 1.1 s.
        LeanTween.scaleX(back, 1, backTime * 1.15f).setEaseOutElastic().setDelay(0.1f);
        LeanTween.scaleY(back, 1, backTime * 1.1f).setEaseOutElastic().setDelay(0.1f);

        bottom.transform.localEulerAngles = new Vector3(6, 0, 0);
        LeanTween.rotateX(bottom, 0, bottomTime).setEaseOutElastic();

        image.transform.localEulerAngles = new Vector3(-76, 0, 0);
        // The image starts 0.25 s after the others, so it settles last.
        LeanTween.rotateX(image, 0, imageTime).setEaseOutElastic().setDelay(0.25f);
    }

    void Hide(float speed = 1)
    {
        LeanTween.rotateX(back, -80, backTime);
        // The bottom's hide target is the same 0 its show tween ends at, so it only moves here if
        // it is caught mid-show.
        LeanTween.rotateX(bottom, 0, bottomTime);
        LeanTween.rotateX(image, -87, imageTime);
    }
}
