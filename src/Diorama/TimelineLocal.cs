using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Environment = System.Environment;

namespace Diorama
{
	/// <summary>
	/// Moves all streaming assets into StreamingAssets.
	/// </summary>
	public class TimelineLocal : MonoBehaviour
	{
		public string saPathToChange;
		public string saPathToSaveImages;

		/// <summary>
		/// Downloads every http image of one timeline into StreamingAssets, points the prop at the
		/// local copy, then overwrites the same JSON.
		/// </summary>
		IEnumerator Start() {
			// streamingassets://Timelines/Official/5b3a539bc2dcb924a16d62fd.json

			string pathOnDisk = Startup.streamingAssetsPath + "/" + saPathToChange;
			Debug.Log(pathOnDisk);
			var timeline = TimelineSerialization.FromJSON(File.ReadAllText(pathOnDisk));
			Debug.Log(timeline);
            
			for (var i = 0; i < timeline.props.Count; i++) {
				PropWithName propAndName = timeline.props[i];
				var url = propAndName.prop.videoURL;

				// relace the url with its path on disk
				if (url.StartsWith("http")) {
					// download the image to memory
					var data = new byte[]{};
					using (UnityWebRequest web = UnityWebRequest.Get(url)) {
						var op = web.SendWebRequest();
						// Downloads run one after another, one yield each.
						yield return op;
						// A failed download leaves the prop on its http URL.
						if (web.isNetworkError || web.isHttpError) {
							Debug.LogError(web.error + " " + url);
							continue;
						}
						data = op.webRequest.downloadHandler.data;
					}


					// write the image to disk
					// hackily use regex; a URL it does not match gets a name of its own
					var matchOfGiphyFileName = giphyUrlRegex.Match(url).Groups[1];
					var outputPath = saPathToSaveImages + "/giphy_" + (matchOfGiphyFileName.Success ? matchOfGiphyFileName.Value : GUIDUtils.New()) + ".webp";
					var pathOnDiskImage = Startup.streamingAssetsPath + "/" + outputPath;
					File.WriteAllBytes(pathOnDiskImage, data);
					Debug.Log("wrote to " + pathOnDiskImage);

					propAndName.prop.videoURL = "streamingassets://" + outputPath;
					Debug.Log(propAndName.prop.videoURL);
				}
			}
			
			// Written only after all props, so an exception midway leaves the JSON unchanged while
			// earlier images are already on disk.
			File.WriteAllText(pathOnDisk, TimelineSerialization.ToJSON(timeline));
		}

		private static Regex giphyUrlRegex = new Regex(@"giphy\.com\/media\/(\w+)\/");
	}
} // end namespace
