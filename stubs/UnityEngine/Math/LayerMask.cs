// Stand-in for the Unity engine: LayerMask, over Unity's default layer names.
using System;

namespace UnityEngine
{
	/// <summary>
	/// Maps names through a fixed table of built-in layers, unlike Unity, which also knows
	/// project-defined ones.
	/// </summary>
	[Serializable]
	public struct LayerMask
	{
		static readonly string[] layerNames = new string[]
		{
			"Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
			"", "", "", "", "", "", "", "",
			"", "", "", "", "", "", "", "",
			"", "", "", "", "", "", "", "",
		};

		int m_Mask;

		public static implicit operator int(LayerMask mask) { return mask.m_Mask; }

		public static implicit operator LayerMask(int intVal)
		{
			LayerMask mask;
			mask.m_Mask = intVal;
			return mask;
		}

		public static int NameToLayer(string layerName)
		{
			if (string.IsNullOrEmpty(layerName))
				return -1;
			for (int i = 0; i < layerNames.Length; i++)
			{
				if (layerNames[i] == layerName)
					return i;
			}
			return -1;
		}

		public static int GetMask(params string[] layerNames)
		{
			if (layerNames == null)
				throw new ArgumentNullException("layerNames");
			int mask = 0;
			foreach (string name in layerNames)
			{
				int layer = NameToLayer(name);
				if (layer != -1)
					mask |= 1 << layer;
			}
			return mask;
		}
	}
}
