// Stand-in for the TextMeshPro package: TMP_Text, TextMeshProUGUI and TMP_InputField.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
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
		[Serializable]
		public class OnChangeEvent : UnityEvent<string>
		{
		}

		[Serializable]
		public class SubmitEvent : UnityEvent<string>
		{
		}

		public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
		public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
		public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
		public TMP_Text textComponent { get; set; }

		internal override void ValueChanged(string value)
		{
			onValueChanged.Invoke(value);
		}

		internal override void EndEdit(string value)
		{
			onEndEdit.Invoke(value);
		}

		internal override void Submitted(string value)
		{
			onSubmit.Invoke(value);
		}

		internal override void ShowText(string value)
		{
			if (textComponent != null)
				textComponent.text = value;
		}
	}
}
