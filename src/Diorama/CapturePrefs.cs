/*
 * Keeps the Holoplay view settings in step with the low-quality graphics preference. Start finds
 * the Holoplay after half a second and applies the current setting. Update reapplies it whenever
 * the preference differs from the last value applied. SetLowQualityGraphics writes the preference
 * and runs that check at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Diorama
{
    public class CapturePrefs : MonoBehaviour
    {
        bool lastLowQuality;

        LookingGlass.Holoplay holoplay;

        IEnumerator Start()
        {
            yield return new WaitForSeconds(.5f);
            holoplay = GetComponent<LookingGlass.Holoplay>();
            if (holoplay)
                UpdateSettings(LowQualityIsEnabled());
        }
        void UpdateSettings(bool lowQuality)
        {
            // Low quality renders every other view and fills and blends the gaps; high quality
            // only turns interpolation off, leaving fillGaps and blendViews as they were.
            if (lowQuality)
            {
                holoplay.viewInterpolation = LookingGlass.Holoplay.ViewInterpolationType.EveryOther;
                holoplay.fillGaps = true;
                holoplay.blendViews = true;
            }
            else
            {
                holoplay.viewInterpolation = LookingGlass.Holoplay.ViewInterpolationType.None;
            }

            lastLowQuality = lowQuality;
        }

        internal static bool LowQualityIsEnabled()
        {
            return Prefs.Instance.low_quality_graphics != 0;
        }

        internal void Update()
        {
            // Until Start has found a Holoplay, no setting is applied.
            if (!holoplay)
                return;
            var quality = LowQualityIsEnabled();
            if (quality != lastLowQuality)
            {
                UpdateSettings(quality);
            }
        }

        internal static void SetLowQualityGraphics(bool lowQuality)
        {
            Prefs.Instance.low_quality_graphics = lowQuality ? 1 : 0;
            CapturePrefs p = FindObjectOfType<CapturePrefs>();
            if (p)
                p.Update();
        }
    }
}
