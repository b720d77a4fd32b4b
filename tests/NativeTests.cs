using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Diorama;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class NativeTests : EngineTest
	{
		static Texture2D Solid(int width, int height, Color32 color)
		{
			var t = new Texture2D(width, height);
			t.SetPixels32(Enumerable.Repeat(color, width * height).ToArray());
			t.Apply();
			return t;
		}

		static List<WebPNative.NativeDecodeTask> Decode(byte[] webp)
		{
			var queue = new LockFreeQueue<WebPNative.NativeDecodeTask>();
			Assert.True(WebPNative.DecodeAnim(new WebPNative.DecodeAnimArgs { bytes = webp, queue = queue }, new WebPNative.TaskResult()));
			var frames = new List<WebPNative.NativeDecodeTask>();
			while (queue.Dequeue(out var frame))
				frames.Add(frame);
			return frames;
		}

		[Fact]
		public void WebPDecodesAnAnimationAndEncodesATexture()
		{
			var red = Path.Combine(temp, "red.png");
			var blue = Path.Combine(temp, "blue.png");
			File.WriteAllBytes(red, Solid(6, 4, new Color32(255, 0, 0, 255)).EncodeToPNG());
			File.WriteAllBytes(blue, Solid(6, 4, new Color32(0, 0, 255, 255)).EncodeToPNG());
			var anim = Path.Combine(temp, "anim.webp");
			Process.Start("img2webp", $"-lossless -d 100 {red} -d 150 {blue} -o {anim}").WaitForExit();

			var frames = Decode(File.ReadAllBytes(anim));
			Assert.Equal(2, frames.Count);
			Assert.All(frames, f => Assert.Equal(new Vector2Int(6, 4), f.imageSize));
			Assert.Equal(new byte[] { 255, 0, 0, 255 }, frames[0].keyframeBytes.textureBytes.Take(4));
			Assert.Equal(new byte[] { 0, 0, 255, 255 }, frames[1].keyframeBytes.textureBytes.Take(4));
			Assert.True(frames[1].keyframeBytes.timestamp > frames[0].keyframeBytes.timestamp);

			var still = Decode(WebPNative.Encode(Solid(8, 5, new Color32(0, 255, 0, 255))));
			Assert.Equal(new Vector2Int(8, 5), Assert.Single(still).imageSize);
		}

		/// <summary>A JPEG whose XMP carries a JPEG depth map, as phone cameras write it.</summary>
		static byte[] WithEmbeddedDepth(byte[] jpeg, byte[] depth)
		{
			var xmp = "http://ns.adobe.com/xap/1.0/\0<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">"
				+ "<rdf:Description xmlns:GDepth=\"http://ns.google.com/photos/1.0/depthmap/\" GDepth:Mime=\"image/jpeg\" GDepth:Data=\""
				+ Convert.ToBase64String(depth) + "\"/></rdf:RDF></x:xmpmeta>";
			var payload = Encoding.ASCII.GetBytes(xmp);
			var segment = new byte[] { 0xFF, 0xE1, (byte)((payload.Length + 2) >> 8), (byte)(payload.Length + 2) };
			return jpeg.Take(2).Concat(segment).Concat(payload).Concat(jpeg.Skip(2)).ToArray();
		}

		[Fact]
		public void ImportingAPhotoWithEmbeddedDepthAddsAPair()
		{
			Directory.CreateDirectory(Path.Combine(Application.streamingAssetsPath, RGBDImages.RGBDImagesFolderName));
			File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "server_config.json"), "{\"performance\":{}}");
			ConfirmDialog dialog = null;
			Host.Build(() =>
			{
				var state = new GameObject("UIState").AddComponent<UIState>();
				dialog = state.confirmDialog = new GameObject("Dialog").AddComponent<ConfirmDialog>();
				dialog.message = dialog.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
				dialog.cancelButton = new GameObject("Cancel").AddComponent<UnityEngine.UI.Button>();
				dialog.yesButton = new GameObject("Yes").AddComponent<UnityEngine.UI.Button>();
				dialog.cancelButton.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
				dialog.yesButton.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
			});
			Assert.Empty(RGBDImages.GetImageEntries());
			var depthPhoto = Path.Combine(temp, "depth photo.jpg");
			var colour = new Texture2D(4, 4);
			colour.SetPixels32(Enumerable.Range(0, 16).Select(i => new Color32((byte)(i * 16), 40, 200, 255)).ToArray());
			File.WriteAllBytes(depthPhoto, WithEmbeddedDepth(colour.EncodeToJPG(90), Solid(4, 4, new Color32(128, 128, 128, 255)).EncodeToJPG(90)));
			var plain = Path.Combine(temp, "plain.jpg");
			File.WriteAllBytes(plain, colour.EncodeToJPG(90));

			var results = new List<bool>();
			RGBDImages.TryImportingDepthImagePaths(new[] { plain }, results.Add);
			Host.RunUntil(() => { System.Threading.Thread.Sleep(5); return results.Count == 1; }, 4000);
			Assert.StartsWith("Sorry", dialog.message.text);
			RGBDImages.TryImportingDepthImagePaths(new[] { depthPhoto }, results.Add);
			Host.RunUntil(() => { System.Threading.Thread.Sleep(5); return results.Count == 2; }, 4000);

			Assert.Equal(new[] { false, true }, results);
			var pair = Assert.Single(RGBDImages.GetImageEntries());
			Assert.StartsWith("depth photo_", Path.GetFileName(pair.colorImageFilename));
			Assert.True(File.Exists(pair.depthImageFilename));
		}
	}
}
