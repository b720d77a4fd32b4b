// Stand-in for the SFB asset (StandaloneFileBrowser): the file dialog answers with what the input script's `pick` queued.
using UnityEngine;

namespace SFB
{
	public struct ExtensionFilter
	{
		public string Name;
		public string[] Extensions;

		public ExtensionFilter(string filterName, params string[] filterExtensions)
		{
			Name = filterName;
			Extensions = filterExtensions;
		}
	}

	public class StandaloneFileBrowser
	{
		/// <summary>The files of the next queued `pick FILE...` line; none queued is a cancelled dialog (an empty array).</summary>
		public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
		{
			var line = Host.TakeQueued("pick");
			if (string.IsNullOrWhiteSpace(line))
				return new string[0];
			var files = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
			return multiselect ? files : new[] { files[0] };
		}
	}
}
