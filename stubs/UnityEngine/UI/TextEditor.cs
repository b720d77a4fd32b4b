// Stand-in for the Unity engine: TextEditor's selection and copy, into GUIUtility.systemCopyBuffer (the clipboard).
namespace UnityEngine
{
	public class TextEditor
	{
		public string text { get; set; } = "";
		public int cursorIndex { get; set; }
		public int selectIndex { get; set; }

		public string SelectedText
		{
			get
			{
				int a = Mathf.Clamp(Mathf.Min(cursorIndex, selectIndex), 0, text.Length), b = Mathf.Clamp(Mathf.Max(cursorIndex, selectIndex), 0, text.Length);
				return text.Substring(a, b - a);
			}
		}

		public void SelectAll()
		{
			cursorIndex = 0;
			selectIndex = text.Length;
		}

		public bool Copy()
		{
			if (cursorIndex == selectIndex)
				return false;
			GUIUtility.systemCopyBuffer = SelectedText;
			return true;
		}
	}

	public class GUIUtility
	{
		/// <summary>The clipboard; there is no desktop clipboard here, so it lives in the process and copies are logged.</summary>
		public static string systemCopyBuffer
		{
			get { return clipboard; }
			set
			{
				clipboard = value ?? "";
				Debug.Log("Copied to the clipboard: " + clipboard);
			}
		}

		static string clipboard = "";
	}
}
