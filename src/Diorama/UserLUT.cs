using System;
using UnityEngine.Rendering.PostProcessing;

namespace Diorama
{
	/// <summary>
	/// The colour filter effect: a lookup texture blended over the image.
	/// </summary>
	[Serializable]
	public sealed class UserLUT : PostProcessEffectSettings
	{
		public TextureParameter lut = new TextureParameter();
		public FloatParameter blend = new FloatParameter { value = 1f };
	}
}
