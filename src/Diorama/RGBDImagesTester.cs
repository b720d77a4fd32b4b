using UnityEngine;

// attach to a GameObject to get some sliders in the inspector to test how the RGBD images properties function

namespace Diorama {

    /// <summary>
    /// Inspector sliders in the range 0 to 1. Each last* field starts at 0 and holds the previous
    /// value, so a change can be detected.
    /// </summary>
    public class RGBDImagesTester : MonoBehaviour {
        private RGBDImages images;

        [Range(0.0f, 1.0f)]
        public float focus = 0.0f;
        private float lastFocus = 0.0f;

        [Range(0.0f, 1.0f)]
        public float extrusion;
        private float lastExtrusion = 0.0f;

        [Range(0.0f, 1.0f)]
        public float cutoff;
        private float lastCutoff = 0.0f;

        private bool skipNextNotify = false;

    }

}
