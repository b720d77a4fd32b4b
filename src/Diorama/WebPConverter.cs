/*
 * Turns a chosen image or video file into a WebP file in a local conversion folder and reports the
 * output path through a callback. The kind of input comes from its file extension for mp4 and from
 * its leading bytes otherwise: mp4 and GIF go to converter components on the same object as
 * coroutines, WebP is copied, and everything else is decoded by Unity and re-encoded through
 * WebPNative. In the copy and re-encode branches the output is named after the SHA-1 of the
 * input's bytes, so an existing output is reused rather than built again.
 */
using UnityEngine;
using System;
using System.IO;
using System.Diagnostics;
using System.Text;

using System.Security.Cryptography;
using Debug = UnityEngine.Debug;

namespace Diorama {
public class WebPConverter : MonoBehaviour {
  public enum ImageType
  {
    Unknown, BMP, GIF, PNG, TIFF, TIFF2, JPEG, JPEG2, WEBP
  }

  private static byte[] bmp = Encoding.ASCII.GetBytes("BM");     // BMP
  private static byte[] webp1 = Encoding.ASCII.GetBytes("WEBP");     // WEBP
  private static byte[] webp2 = Encoding.ASCII.GetBytes("RIFF");     // WEBP
  private static byte[] gif = Encoding.ASCII.GetBytes("GIF");     // GIF
  private static byte[] png = { 137, 80, 78, 71 };              // PNG
  private static byte[] tiff = { 73, 73, 42 };                   // TIFF
  private static byte[] tiff2 = { 77, 77, 42 };                   // TIFF
  private static byte[] jpeg = { 255, 216, 255, 224 };           // jpeg
  private static byte[] jpeg2 = { 255, 216, 255, 225 };           // jpeg canon

  /// <summary>
  /// Returns false for a null array or one shorter than the prefix, so too-short data never
  /// matches.
  /// </summary>
  private static bool ArrayStartsWith(byte[] array, byte[] prefix)
  {
    if (array == null)
    {
      return false;
    }
    if (array.Length < prefix.Length)
    {
      return false;
    }
    for (int i = 0; i < prefix.Length; i++)
    {
      if (prefix[i] != array[i])
      {
        return false;
      }
    }

    return true;
  }

  /// <summary>
  /// Tests the signatures in a fixed order and returns the first match; any data beginning with
  /// RIFF is reported as WEBP.
  /// </summary>
  private static ImageType DetectImageType(byte[] bytes)
  {
    if (ArrayStartsWith(bytes, bmp))
    {
      return ImageType.BMP;
    }
    if (ArrayStartsWith(bytes, gif))
    {
      return ImageType.GIF;
    }
    if (ArrayStartsWith(bytes, png))
    {
      return ImageType.PNG;
    }
    if (ArrayStartsWith(bytes, tiff))
    {
      return ImageType.TIFF;
    }
    if (ArrayStartsWith(bytes, tiff2))
    {
      return ImageType.TIFF2;
    }
    if (ArrayStartsWith(bytes, jpeg))
    {
      return ImageType.JPEG;
    }
    if (ArrayStartsWith(bytes, jpeg2))
    {
      return ImageType.JPEG2;
    }
    if (ArrayStartsWith(bytes, webp1))
    {
      return ImageType.WEBP;
    }
    if (ArrayStartsWith(bytes, webp2))
    {
      return ImageType.WEBP;
    }

    return ImageType.Unknown;
  }

  private static ImageType DetectImageType(string filename)
  {
    // Only the first four bytes are read; a shorter file leaves the rest of the buffer zero.
    byte[] buffer = new byte[4];

    using (FileStream input = new FileStream(filename, FileMode.Open, FileAccess.Read))
    {
      input.Read(buffer, 0, buffer.Length);
      input.Close();
    }
    return DetectImageType(buffer);
  }

  /// <summary>
  /// Streams the file through SHA-1 rather than loading it whole, giving 20 bytes.
  /// </summary>
  public static byte[] hashFile(string filename)
  {
    using (var sha1 = SHA1.Create())
    {
      using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
      {
        return sha1.ComputeHash(stream);
      }
    }
  }

  public static string hashFileToString(string filename)
  {
    return ByteArrayToString(hashFile(filename));
  }

  /// <summary>
  /// Uppercase hex without separators: bytes 0x0A, 0xFF become 0AFF, so a SHA-1 yields 40
  /// characters.
  /// </summary>
  internal static string ByteArrayToString(byte[] ba)
  {
    return BitConverter.ToString(ba).Replace("-", "");
  }

  /// <summary>
  /// The output path depends only on the input's content, so identical files map to the same output
  /// whatever their names; outputDir is created if missing.
  /// </summary>
  public static bool ConvertedImageAlreadyExists(string inputFilename, string outputDir, out string outputFile) {
    outputFile = Path.Combine(outputDir, hashFileToString(inputFilename) + ".webp");
    if (!Directory.Exists(outputDir)) {
        Directory.CreateDirectory(outputDir);
    }
    if (File.Exists(outputFile)) {
        UnityEngine.Debug.Log("early successful exit: file already exists");
        return true;
    }
    return false;
  }

  public static string GetLocallyConvertedImagesDir() {
    return Path.Combine(TimelineStage.SAVE_PATH_ROOT, "LocallyConvertedImages");
  }

  /// <summary>
  /// Every branch reports through onImage; mp4 and GIF finish later in a coroutine, the others call
  /// back before returning. Failed conversions pass null.
  /// </summary>
  public void ConvertImage(string filename, Action<string> onImage) {
    // The type is read before the extension test, so even mp4 input must be openable here.
    var type = DetectImageType(filename);

    // Case-insensitive and checked before the signature; it matches any name ending in mp4.
    if (filename.ToLower().EndsWith("mp4")) {
      StartCoroutine(GetComponent<Mp4Converter>().Convert(filename, new Mp4Converter.Options() {
        outputDir = GetLocallyConvertedImagesDir(),
        cb =delegate(string outputFile) {
          // A null result from the video converter is forwarded to onImage too.
          try {
            onImage?.Invoke(outputFile);
          } catch (Exception e) {
            UnityEngine.Debug.LogException(e);
          }
        }
      }));
      return;
    } else if (type == ImageType.GIF) {
      // Exceptions thrown by onImage are logged rather than passed back into the converter.
      var gifOptions = new GIF2WebPRunner.Options {
        quality = 50,
        outputDir = GetLocallyConvertedImagesDir(),
        cb = delegate(string outputFile) {
          // As in the mp4 branch, a null result is forwarded to onImage here.
          try {
            onImage?.Invoke(outputFile);
          } catch (Exception e) {
            UnityEngine.Debug.LogException(e);
          }
        }
      };
      StartCoroutine(GetComponent<GIF2WebPRunner>().Convert(filename, gifOptions));
      return;
    } else if (type == ImageType.WEBP) {
      string outputFile;
      // A copy already present is reused; otherwise the file is copied under its hash name without
      // re-encoding.
      if (!ConvertedImageAlreadyExists(filename, GetLocallyConvertedImagesDir(), out outputFile)) {
        File.Copy(filename, outputFile);
      }
      onImage?.Invoke(outputFile);
      return;
    }

    string webpFile;
    // Every remaining type, Unknown included, goes to Unity's decoder.
    if (ConvertedImageAlreadyExists(filename, GetLocallyConvertedImagesDir(), out webpFile)) {
      onImage?.Invoke(webpFile);
      return;
    }

    // LoadImage resizes the texture to the decoded image, so the starting size does not matter.
    Texture2D texture = new Texture2D(1,1);
    var bytes = System.IO.File.ReadAllBytes(filename);
    if (!texture.LoadImage(bytes)) {
      UnityEngine.Debug.LogError("couldn't load image from  " + filename);
      Destroy(texture);
      onImage?.Invoke(null);
      return;
    }
    // The texture is destroyed right after encoding, since only the encoded bytes are written out.
    var webp = WebPNative.Encode(texture);
    Destroy(texture);
    File.WriteAllBytes(webpFile, webp);
    UnityEngine.Debug.Log("wrote " + webpFile);
    onImage?.Invoke(webpFile);
  }
}

} //namespace
