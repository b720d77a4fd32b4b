/*
 * Renders the stage's timeline to a numbered PNG sequence and then encodes that sequence into a
 * video with an FFMPEGRunner. Record fixes game time per frame, disables the camera manager, steps
 * through keyframes in proportion to progress while swivelling the camera, and writes one
 * screenshot per frame. On success it leaves the folder in successfulImageCaptureFolder.
 * EncodeImagesToVideo must run afterwards: it consumes that folder, waits for the encoder
 * callback, sets successfulOutputVideo if the file exists, and deletes the frames. Ticking record
 * starts a recording on the next Update.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;

namespace Diorama
{

public class SceneRecorder : MonoBehaviour
{
	public bool record;

	public float singleFrameLength = 3f;
	public float multiFrameLength = 6f;
	public int framesPerSecond = 15;

	public int resultWidth = 800, resultHeight = 450;

	/// <summary>
	/// Passed to the encoder as the constant rate factor, limited to 0–51.
	/// </summary>
	[Range(0, 51)]
	public int compression = 25;

	public int totalSwivels = 2;
	public float swivelAmount = 1.5f;
	public bool slowEncoding;

	TimelineStage stage;
	FFMPEGRunner ffmpeg;
	CameraManager camManager;
	
	// for storing the path where Encode put its file...
	internal string successfulOutputVideo;
	internal string successfulImageCaptureFolder;

	List<string> tempImgs = new List<string>();
	/// <summary>
	/// Set by the encoder callback; EncodeImagesToVideo waits on it.
	/// </summary>
	bool done;

	void Start()
	{
		stage = FindObjectOfType<TimelineStage>();
		ffmpeg = gameObject.AddComponent<FFMPEGRunner>();
		camManager = FindObjectOfType<CameraManager>();

		// The height must be even, so an odd value is rounded down; for example, 451 / 2 = 225.5
		// becomes 225 × 2 = 450.
		if (resultHeight / 2f % 1f != 0)
		{
			Debug.LogError("Recording height must be divisible by two, correcting.");
			resultHeight = Mathf.FloorToInt(resultHeight / 2f) * 2;
		}
	}

	void Update()
	{
		if (record)
		{
			StartCoroutine(Record());
			record = false;
		}
	}

	internal IEnumerator Record()
	{
		yield return null;
		
		// Both result fields are cleared up front, so a run that fails partway leaves them null.
		successfulOutputVideo = null;
		successfulImageCaptureFolder = null;
		
		// With captureFramerate set, game time advances exactly 1/framesPerSecond per rendered
		// frame regardless of real time, which spaces the captures evenly.
		Time.captureFramerate = framesPerSecond;
		
		try
		{
			string folder = Path.Combine(Application.temporaryCachePath, "Recordings", "Latest");
			if (Directory.Exists(folder))
			{
				try
				{
					foreach (var file in Directory.GetFiles(folder))
					{
						File.Delete(file);
					}
				}
				catch
				{
					Debug.LogError("Couldn't delete temp files " + folder);
				}
			}
			else
			{
				Directory.CreateDirectory(folder);
			}
			tempImgs.Clear();
			
			camManager.enabled = false;
			
			int totalKeyframes = stage.timeline.keyframes.Count;
			float secs = totalKeyframes > 1 ? multiFrameLength : singleFrameLength;
			
			// For example, 3 keyframes at 15 fps give 6s, or 90 frames. floor(i / 90 × 3) selects
			// keyframe 0 for frames 0–29, 1 for 30–59 and 2 for 60–89.
			float frames = framesPerSecond * secs;
			
			int keyframe = 0;
			stage.SetCurrentKeyframe(keyframe);
			yield return 0;
			for (int i = 0; i < frames; i++)
			{
				float pct = i / frames;
				int newKeyframeIndex = Mathf.FloorToInt(pct * totalKeyframes);
				if (newKeyframeIndex != keyframe && newKeyframeIndex < totalKeyframes)
				{
					keyframe = newKeyframeIndex;
					stage.SetCurrentKeyframe(newKeyframeIndex);
					// wait for camera transition...
					yield return 0;
				}
				camManager.Force(swivelAmount, pct * totalSwivels, 1f);
				stage.CaptureScreenshot(out var img, resultWidth, resultHeight);
				// The four-digit index matches the render_%04d input pattern used when encoding.
				string imgIndex = i.ToString("0000");
				string path = Path.Combine(folder, "render_" + imgIndex + ".png");
				tempImgs.Add(path);
				File.WriteAllBytes(path, img.EncodeToPNG());
				// Each frame's texture is destroyed once it has been written, so one texture is
				// not kept per frame.
				Destroy(img);
				yield return null;
			}
			Time.captureFramerate = 0;
			successfulImageCaptureFolder = folder;
		}
		finally
		{
			// The camera manager is re-enabled and the frame rate unlocked even if capturing
			// throws.
			camManager.enabled = true;
			Time.captureFramerate = 0;
		}
	}
	
	internal IEnumerator EncodeImagesToVideo()
	{
		successfulOutputVideo = null;
		if (string.IsNullOrEmpty(successfulImageCaptureFolder))
		{
			Debug.LogError("no successfulImageCaptureFolder, cannot encode");
			yield break;
		}
		
		string folder = successfulImageCaptureFolder;
		// The folder is consumed, so encoding again without a new recording logs an error and
		// stops.
		successfulImageCaptureFolder = null;
		
		done = false;
		
		yield return ffmpeg.Convert(Path.Combine(folder, "render_%04d.png"),
		new FFMPEGRunner.Options()
		{
			framerate = framesPerSecond,
			outputDir = folder,
			constantRateFactor = compression,
			qualityPreset = slowEncoding ? "veryslow" : "medium",
			cb = (string outputFile) =>
			{
				if (File.Exists(outputFile))
				{
					Debug.Log("SUCCESS: " + outputFile);
					successfulOutputVideo = outputFile;
				}
				done = true;
			}
		});
		
		// The coroutine waits for the callback, which marks completion whether or not an output
		// file appeared.
		yield return new WaitUntil(() => done);
		
		// remove .pngs
		foreach (string f in tempImgs)
		{
			if (File.Exists(f))
			{
				File.Delete(f);
			}
		}
		
		tempImgs.Clear();
	}
}

}
