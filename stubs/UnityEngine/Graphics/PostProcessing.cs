// Stand-in for Unity's Post Processing Stack v2: volumes, profiles, effect settings and their parameters (values only, nothing drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering.PostProcessing
{
	public abstract class ParameterOverride
	{
		public bool overrideState;

		internal abstract ParameterOverride Copy();
	}

	public class ParameterOverride<T> : ParameterOverride
	{
		public T value;

		public ParameterOverride() : this(default(T), false)
		{
		}

		public ParameterOverride(T value, bool overrideState)
		{
			this.value = value;
			this.overrideState = overrideState;
		}

		/// <summary>Sets the value and marks it as overriding the default.</summary>
		public void Override(T x)
		{
			overrideState = true;
			value = x;
		}

		internal override ParameterOverride Copy()
		{
			return (ParameterOverride)MemberwiseClone();
		}
	}

	[Serializable]
	public sealed class BoolParameter : ParameterOverride<bool>
	{
	}

	[Serializable]
	public sealed class FloatParameter : ParameterOverride<float>
	{
	}

	[Serializable]
	public sealed class TextureParameter : ParameterOverride<Texture>
	{
	}

	public class PostProcessEffectSettings : ScriptableObject
	{
		public BoolParameter enabled = new BoolParameter { value = true, overrideState = true };
		public bool active = true;

		/// <summary>A copy of these settings with its own parameter objects.</summary>
		internal PostProcessEffectSettings CopySettings()
		{
			var copy = (PostProcessEffectSettings)CreateInstance(GetType());
			copy.name = name;
			copy.active = active;
			for (var t = GetType(); t != typeof(ScriptableObject); t = t.BaseType)
				foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
				{
					var v = f.GetValue(this);
					f.SetValue(copy, v is ParameterOverride p ? p.Copy() : v);
				}
			return copy;
		}
	}

	public sealed class PostProcessProfile : ScriptableObject
	{
		public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

		public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
		{
			outSetting = settings.OfType<T>().FirstOrDefault(s => s.GetType() == typeof(T));
			return outSetting != null;
		}

		public T AddSettings<T>() where T : PostProcessEffectSettings
		{
			return (T)AddSettings(CreateInstance<T>());
		}

		public PostProcessEffectSettings AddSettings(PostProcessEffectSettings effect)
		{
			if (settings.Any(s => s.GetType() == effect.GetType()))
				throw new InvalidOperationException("An effect of type " + effect.GetType() + " already exists in the stack");
			settings.Add(effect);
			return effect;
		}

		/// <summary>Instantiate copies the profile and each of its effect settings.</summary>
		internal override Object InstantiateCopy()
		{
			var copy = CreateInstance<PostProcessProfile>();
			copy.settings = settings.Select(s => s.CopySettings()).ToList();
			return copy;
		}
	}

	public sealed class PostProcessVolume : MonoBehaviour
	{
		public PostProcessProfile sharedProfile;
		public bool isGlobal;
		PostProcessProfile m_InternalProfile;

		/// <summary>The volume's own copy of sharedProfile, made on first access; setting it replaces it.</summary>
		public PostProcessProfile profile
		{
			get
			{
				if (m_InternalProfile == null)
				{
					m_InternalProfile = sharedProfile != null ? (PostProcessProfile)sharedProfile.InstantiateCopy() : ScriptableObject.CreateInstance<PostProcessProfile>();
					if (sharedProfile != null)
						m_InternalProfile.name = sharedProfile.name;
				}
				return m_InternalProfile;
			}
			set { m_InternalProfile = value; }
		}
	}

	public static class MeshUtilities
	{
		static Mesh quad;

		/// <summary>A shared built-in mesh; only the quad is made here.</summary>
		public static Mesh GetPrimitive(PrimitiveType type)
		{
			// Post Processing's own GetPrimitive builds any PrimitiveType; this stub throws for
			// all but Quad.
			if (type != PrimitiveType.Quad)
				throw new NotSupportedException("Only PrimitiveType.Quad is available");
			if (quad == null)
				quad = Mesh.Quad();
			return quad;
		}
	}
}
