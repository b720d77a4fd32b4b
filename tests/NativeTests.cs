/*
 * Round-trips images through the native WebP code. A two-frame animation built with img2webp is
 * decoded frame by frame, and a solid texture encoded by the app is decoded again. Decoding pushes
 * frames onto a lock-free queue, which the helper drains after the call returns, so frames come
 * out in queue order.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
			// Dequeue returns false once the queue is empty, which ends the drain.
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
			// Frames last 100 and 150 milliseconds. Lossless mode keeps the pure colours exact, so
			// the byte checks below hold.
			Process.Start("img2webp", $"-lossless -d 100 {red} -d 150 {blue} -o {anim}").WaitForExit();

			var frames = Decode(File.ReadAllBytes(anim));
			Assert.Equal(2, frames.Count);
			Assert.All(frames, f => Assert.Equal(new Vector2Int(6, 4), f.imageSize));
			// A frame's first four texture bytes are its first pixel as RGBA, so red then blue
			// confirms the frame order.
			Assert.Equal(new byte[] { 255, 0, 0, 255 }, frames[0].keyframeBytes.textureBytes.Take(4));
			Assert.Equal(new byte[] { 0, 0, 255, 255 }, frames[1].keyframeBytes.textureBytes.Take(4));
			Assert.True(frames[1].keyframeBytes.timestamp > frames[0].keyframeBytes.timestamp);

			var still = Decode(WebPNative.Encode(Solid(8, 5, new Color32(0, 255, 0, 255))));
			Assert.Equal(new Vector2Int(8, 5), Assert.Single(still).imageSize);
		}
	}
}
