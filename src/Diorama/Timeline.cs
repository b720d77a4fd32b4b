/*
 * Models a serializable animated scene and saves and loads it as JSON. A Timeline holds named
 * props, keyframes of per-prop states, and ownership data. Keyframes point to props by name
 * through PropState.propName, so prop names act as keys, and SetProp keeps them unique. The state
 * types copy values to and from live Unity components so a scene can be captured and applied
 * again. TimelineSerialization loads JSON through Unity's JsonUtility and then upgrades older data
 * to the current version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;

namespace Diorama
{
  [System.Serializable]
  public class Timeline
  {
    /// <summary>
    /// Upgrade compares against this value. Because FromJSON overwrites a fresh Timeline, JSON with
    /// no version field keeps this default of 2 and gets no upgrade.
    /// </summary>
    public int version = 2;
    public string userId;
    public List<Keyframe> keyframes = new List<Keyframe>();
    public List<PropWithName> props = new List<PropWithName>();
    public List<string> remixChain = new List<string>();

    public bool HasProp(string propName)
    {
      // Does a linear scan with a case-sensitive exact name match.
      return props.Where(p => p.name == propName).Count() > 0;
    }

    public Prop GetProp(string propName)
    {
      // First throws when no prop matches, so callers check HasProp first.
      return props.Where(p => p.name == propName).First().prop;
    }

    public void SetProp(string propName, Prop prop)
    {
      // Throws on a duplicate name instead of replacing, which keeps the First lookup in GetProp
      // unambiguous.
      if (props.Any(p => p.name == propName))
      {
        throw new Exception("prop already exists with name " + propName);
      }
      props.Add(new PropWithName {name = propName, prop = prop});
    }

    /// <summary>
    /// Simple heuristic for detecting main prop: first prop with a state to use as origin
    /// </summary>
    public Prop GetMainProp(out float aspect)
    {
      // Props are tried in list order against the first keyframe only, so keyframes must hold at
      // least one entry.
      for (int i = 0; i < props.Count; i++)
      {
        PropWithName p = props[i];
        PropState ps = keyframes[0].propStates.Find(s => s.propName == p.name);
        if (ps != null)
        {
          var scale = ps.transformState.scale;
          // A scale of (2, 1, 1) gives an aspect of 2.0. A zero y scale gives infinity or NaN
          // rather than an exception.
          aspect = scale.x / scale.y;
          return p.prop;
        }
      }
      throw new Exception("no main prop found");
    }
    
    public string GetCredits()
    {
      string credits = "";
      // Scene ownership
      if (!string.IsNullOrEmpty(userId))
      {
        // The current user sees "me" instead of their own ID.
        var author = userId == User.GetID() ? "me" : userId;
        credits += "Published by " + author;
        // The remix list is added only if every entry is non-empty and none is the current user.
        // For example, ["a", "b"] gives "Published by x, based on scenes by: a, b."
        if (remixChain.Count > 0 && remixChain.TrueForAll(a => !string.IsNullOrEmpty(a) && a != User.GetID()))
        {
          credits +=  String.Format(", based on scenes by: {0}.", string.Join(", ", remixChain));
        }
        else
        {
          credits +=  ".";
        }

        credits += "\n";
      }

      // Composite background/prop authors, concatenate into one string
      var bgAuthors = new List<string>();
      // Collects distinct non-empty authors in first-seen order across all keyframes.
      keyframes.ForEach(k =>
      {
        if (!string.IsNullOrEmpty(k.backgroundAuthor) && !bgAuthors.Contains(k.backgroundAuthor))
        {
          bgAuthors.Add(k.backgroundAuthor);          
        }
      });
      if (bgAuthors.Count > 0)
      {
        // Adds a plural "s" for more than one author, as in "Backgrounds by a, b at giphy."
        credits += String.Format("Background{0} by {1} at giphy.", bgAuthors.Count > 1 ? "s" : "", String.Join(", ", bgAuthors));
        credits += "\n";
      }

      var propAuthors = new List<string>();
      props.ForEach(p =>
      {
        if (!string.IsNullOrEmpty(p.prop.author) && !propAuthors.Contains(p.prop.author))
        {
          propAuthors.Add(p.prop.author);
        }
      });
      if (propAuthors.Count > 0)
      {
        // The last line has no trailing newline, unlike the lines above it.
        credits += String.Format("Props by {0} at giphy.", String.Join(", ", propAuthors));
      }

      return credits;
    }

    public virtual bool Equals(Timeline other)
    {
      // Compares only prop videoURLs, index by index. Keyframes, userId and remixChain are
      // ignored, and extra trailing props in other still compare equal.
      return props.TrueForAll(p => props.IndexOf(p) < other.props.Count && other.props[props.IndexOf(p)].prop.videoURL == p.prop.videoURL);
    }
  }

  [System.Serializable]
  public class Keyframe
  {
    public float duration = 1.0f;
    /// <summary>
    /// Each state is matched to a prop in Timeline.props through its propName.
    /// </summary>
    public List<PropState> propStates = new List<PropState>();
    public SetDesign.State setDesignState = SetDesign.State.DEFAULT;
    public SerializedTexture screenshot;
    /// <summary>
    /// Empty means no credit, because GetCredits skips empty authors.
    /// </summary>
    public string backgroundAuthor = "";

    public override string ToString()
    {
      return "<Keyframe with " + propStates.Count + " propstates>";
    }
  }

  [System.Serializable]
  public class SerializedTexture
  {
    public enum Format
    {
      JPEG,
      PNG,
    }

    public Format format;
    public byte[] bytes;
  }

  [System.Serializable]
  public class PropState
  {
    public static class Flags
    {
      /// <summary>
      /// Bit 0 of PropState.flags. Other bits are kept untouched by SetLocked.
      /// </summary>
      public const int FLAG_LOCKED = 1 << 0;
    }

    public string guid;
    public string propName;
    public int flags;

    public RGBDState rgbdState;
    public ManualLightState lightState;
    public TransformState transformState = new TransformState();

    public PropState(string guid, string propName)
    {
      this.guid = guid; this.propName = propName;
    }
    public bool IsLocked()
    {
      return (flags & Flags.FLAG_LOCKED) != 0;
    }

    /// <summary>
    /// Returns true only when the flag actually changed. For example, SetLocked(true) on a prop
    /// that is already locked returns false.
    /// </summary>
    public bool SetLocked(bool locked)
    {
      bool currentlyLocked = IsLocked();
      if (locked && !currentlyLocked)
      {
        flags |= Flags.FLAG_LOCKED;
        return true;
      } else if (!locked && currentlyLocked)
      {
        flags &= ~Flags.FLAG_LOCKED;
        return true;
      }
      return false;
    }
  }

  [System.Serializable]
  public class Prop
  {
    public enum Mode
    {
      WebVideo,
      WebP,
      RGBD,
      Light
    }

    public Mode mode;
    public string videoURL;
    public string searchTerm;
    public string author = "";
  }

  [System.Serializable]
  public struct ManualLightState
  {
    public LightType type;
    public bool enabled;
    public float intensity;
    public float range;
    public float spotAngle;
    public float innerSpotAngle;
    /// <summary>
    /// Mirrors SetOnLight field for field, so a copy followed by a set restores the same six light
    /// settings.
    /// </summary>
    public void CopyFromLight(Light light)
    {
      type = light.type;
      enabled = light.enabled;
      intensity = light.intensity;
      range = light.range;
      spotAngle = light.spotAngle;
      innerSpotAngle = light.innerSpotAngle;
    }
    public void SetOnLight(Light light)
    {
      light.type = type;
      light.enabled = enabled;
      light.intensity = intensity;
      light.range = range;
      light.spotAngle = spotAngle;
      light.innerSpotAngle = innerSpotAngle;
    }
  }

  [System.Serializable]
  public struct RGBDState
  {
    public string rgbTexturePath;
    public string depthTexturePath;
    public float bgCutoff;
    public float DepthFactor;
    public float DepthExtrusion;
    public void SetOnRGBDMesh(RGBDMesh mesh)
    {
      mesh.LoadTexturesFromPaths(rgbTexturePath, depthTexturePath);
      mesh.SetBGCutoff(bgCutoff);
      mesh.DepthFactor = DepthFactor;
      mesh.SetExtrusionDepth(DepthExtrusion);
    }
    public void CopyFromRGBDMesh(RGBDMesh mesh)
    {
      // Unity's bool conversion treats destroyed objects as false too. In that case the struct
      // keeps its previous values.
      if (!mesh)
      {
        Debug.LogWarning("No mesh!");
        return;
      }
      rgbTexturePath = mesh.rgdbImagePath;
      depthTexturePath = mesh.depthImagePath;
      bgCutoff = mesh.GetBGCutoff();
      DepthFactor = mesh.DepthFactor;
      DepthExtrusion = mesh.GetExtrusionDepth();
    }
  }

  [System.Serializable]
  public class TransformState
  {
    public Vector3 position = Vector3.zero;
    public Quaternion rotation = Quaternion.identity;
    public Vector3 scale = Vector3.one;
    public void SetOnTransform(Transform transform)
    {
      transform.localPosition = position;
      transform.localRotation = rotation;
      // Scale goes through PlaceableProp.PropScale rather than localScale. GetComponent returns
      // null without that component, so this call then throws.
      transform.GetComponent<PlaceableProp>().PropScale = scale;
    }
    public void CopyFromTransform(Transform transform)
    {
      position = transform.localPosition;
      rotation = transform.localRotation;
      // Reads scale back through the same PlaceableProp path used by SetOnTransform.
      scale = transform.GetComponent<PlaceableProp>().PropScale;
    }
  }

  internal static class TimelineSerialization
  {
    internal static string ToJSON(Timeline timeline)
    {
      // The true argument makes the output pretty-printed.
      return JsonUtility.ToJson(timeline, true);
    }

    internal static Timeline FromJSON(string json)
    {
      var timeline = new Timeline();
      // Fields missing from the JSON keep the initializer defaults of the new Timeline.
      JsonUtility.FromJsonOverwrite(json, timeline);
      Upgrade(timeline);
      return timeline;
    }

    /// <summary>
    /// The steps run in sequence, so version 0 data passes through both upgrades.
    /// </summary>
    private static void Upgrade(Timeline timeline)
    {
      // Upgrade to v1: add setDesignState to each Keyframe
      if (timeline.version == 0)
      {
        foreach (var keyframe in timeline.keyframes)
        {
          keyframe.setDesignState = SetDesign.State.DEFAULT;
        }
        timeline.version = 1;
      }
      // Upgrade to v2: version string, scene ownership fields
      if (timeline.version < 2)
      {
        // Replaces the remix chain, dropping any chain that was loaded.
        timeline.remixChain = new List<string>();
        foreach (var keyframe in timeline.keyframes)
        {
          foreach (var prop in timeline.props)
          {
            prop.prop.author = "";
          }

          keyframe.backgroundAuthor = "";
        }
        timeline.version = 2;
      }
    }
  }
}
