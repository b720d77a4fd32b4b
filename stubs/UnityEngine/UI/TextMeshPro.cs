// Stand-in for the TextMeshPro package: TMP_Text, TextMeshProUGUI and TMP_InputField.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
	/// <summary>
	/// Keeps text and colour only; unlike TextMeshPro, no text is laid out or drawn.
	/// </summary>
	public abstract class TMP_Text : MaskableGraphic
	{
		[SerializeField] protected string m_text = "";

		public virtual string text
		{
			get { return m_text; }
			set { m_text = value ?? ""; }
		}

		public float alpha
		{
			get { return color.a; }
			set
			{
				var c = color;
				c.a = value;
				color = c;
			}
		}

		internal override string DumpInfo()
		{
			return "text=\"" + m_text + "\"" + (color.a < 1f ? " alpha=" + color.a.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "");
		}
	}

	public class TextMeshProUGUI : TMP_Text
	{
	}

	public class TMP_InputField : TextEntry
	{
		public TMP_Text textComponent { get; set; }

		internal override void ShowText(string value)
		{
			if (textComponent != null)
				textComponent.text = value;
		}
	}
}
