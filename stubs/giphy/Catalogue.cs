// Stand-in for the GIPHY API: the catalogue of WebP files it serves, and the search over their tags.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace GiphyStandIn
{
	/// <summary>
	/// One catalogue file. Its id and tags come from the file name, its author from authors.txt, its
	/// size from the WebP header.
	/// </summary>
	public sealed class CatalogueEntry
	{
		public string Id;
		public string[] Tags;
		public string Author;
		public string FileName;
		public byte[] Webp;
		public int Width;
		public int Height;
		public string WebpETag;

		// The still frame (<same name>.gif beside the webp), or null when there is none.
		public byte[] Still;
		public int StillWidth;
		public int StillHeight;
		public string StillETag;
	}

	/// <summary>
	/// The catalogue folder: every <c>&lt;id&gt;__&lt;tag&gt;_&lt;tag&gt;_....webp</c> file, where the id
	/// is letters and digits only (TimelineLocal reads it back with <c>(\w+)</c> and GetIdFromURL
	/// takes it as a path segment) and the tags are lower-case letters and digits separated by
	/// single underscores. A <c>.gif</c> with the same name beside it is the still frame. authors.txt
	/// names each id's author (the GIPHY user who posted it), one "id author" a line, "#" lines
	/// left out. Other files are ignored; a badly named or unreadable .webp, or one with no author,
	/// is an error.
	/// </summary>
	public sealed class Catalogue
	{
		// Ordered by file name (ordinal), the order every answer lists them in.
		public readonly IReadOnlyList<CatalogueEntry> Entries;
		readonly Dictionary<string, CatalogueEntry> byId = new Dictionary<string, CatalogueEntry>(StringComparer.Ordinal);

		public Catalogue(string dir)
		{
			if (!Directory.Exists(dir))
			{
				throw new DirectoryNotFoundException("GIPHY stand-in: no catalogue folder " + dir);
			}
			Dictionary<string, string> authors = File.ReadLines(Path.Combine(dir, "authors.txt")).Where(l => !l.StartsWith("#"))
				.Select(l => l.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Where(p => p.Length == 2)
				.ToDictionary(p => p[0], p => p[1], StringComparer.Ordinal);
			var entries = new List<CatalogueEntry>();
			foreach (string path in Directory.GetFiles(dir, "*.webp").OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal))
			{
				CatalogueEntry e = Load(path, authors);
				if (byId.ContainsKey(e.Id))
				{
					throw new InvalidDataException("GIPHY stand-in: id " + e.Id + " used twice in " + dir);
				}
				byId.Add(e.Id, e);
				entries.Add(e);
			}
			Entries = entries;
		}

		public CatalogueEntry Find(string id)
		{
			CatalogueEntry e;
			return id != null && byId.TryGetValue(id, out e) ? e : null;
		}

		/// <summary>
		/// The search rule: the query is split into words (on anything that is not a letter or
		/// digit) and lower-cased; a file matches when EVERY word equals, or is a prefix of, one of
		/// its tags ("cat" matches tag "cat" and "cats", "kit" matches "kitten"). All words, not any,
		/// because the word-art search sends "&lt;term&gt; wordart" and expects word art only. A
		/// query with no words matches nothing. Matches come in file-name order.
		/// </summary>
		public List<CatalogueEntry> Search(string query)
		{
			string[] words = SplitWords(query);
			if (words.Length == 0)
			{
				return new List<CatalogueEntry>();
			}
			return Entries.Where(e => words.All(w => e.Tags.Any(t => t.StartsWith(w, StringComparison.Ordinal)))).ToList();
		}

		/// <summary>Files carrying exactly this tag, in file-name order.</summary>
		public List<CatalogueEntry> WithTag(string tag)
		{
			return Entries.Where(e => e.Tags.Contains(tag)).ToList();
		}

		static string[] SplitWords(string query)
		{
			if (string.IsNullOrEmpty(query))
			{
				return new string[0];
			}
			var words = new List<string>();
			int start = -1;
			for (int i = 0; i <= query.Length; i++)
			{
				bool wordChar = i < query.Length && char.IsLetterOrDigit(query[i]);
				if (wordChar && start < 0)
				{
					start = i;
				}
				else if (!wordChar && start >= 0)
				{
					words.Add(query.Substring(start, i - start).ToLowerInvariant());
					start = -1;
				}
			}
			return words.ToArray();
		}

		static CatalogueEntry Load(string path, Dictionary<string, string> authors)
		{
			string name = Path.GetFileNameWithoutExtension(path);
			int sep = name.IndexOf("__", StringComparison.Ordinal);
			if (sep <= 0)
			{
				throw new InvalidDataException("GIPHY stand-in: catalogue file " + path + " is not named <id>__<tag>_<tag>.webp");
			}
			string id = name.Substring(0, sep);
			string[] tags = name.Substring(sep + 2).Split('_');
			if (!id.All(char.IsAsciiLetterOrDigit) || tags.Any(t => t.Length == 0 || !t.All(c => char.IsAsciiDigit(c) || char.IsAsciiLetterLower(c))))
			{
				throw new InvalidDataException("GIPHY stand-in: catalogue file " + path + " is not named <id>__<tag>_<tag>.webp (id letters and digits, tags lower-case letters and digits)");
			}

			var e = new CatalogueEntry();
			e.Id = id;
			e.Tags = tags;
			if (!authors.TryGetValue(id, out e.Author))
			{
				throw new InvalidDataException("GIPHY stand-in: no author for " + id + " in authors.txt");
			}
			e.FileName = Path.GetFileName(path);
			e.Webp = File.ReadAllBytes(path);
			ReadWebPSize(e.Webp, path, out e.Width, out e.Height);
			e.WebpETag = ETagOf(e.Webp);

			string still = Path.ChangeExtension(path, ".gif");
			if (File.Exists(still))
			{
				e.Still = File.ReadAllBytes(still);
				if (e.Still.Length < 10 || e.Still[0] != 'G' || e.Still[1] != 'I' || e.Still[2] != 'F')
				{
					throw new InvalidDataException("GIPHY stand-in: " + still + " is not a GIF");
				}
				// Logical screen size, little-endian, right after "GIF89a".
				e.StillWidth = e.Still[6] | e.Still[7] << 8;
				e.StillHeight = e.Still[8] | e.Still[9] << 8;
				e.StillETag = ETagOf(e.Still);
			}
			return e;
		}

		static string ETagOf(byte[] data)
		{
			return "\"" + Convert.ToHexStringLower(SHA256.HashData(data), 0, 16) + "\"";
		}

		/// <summary>
		/// Canvas size from a WebP file: the VP8X chunk (extended and animated files), else the
		/// VP8 (lossy) or VP8L (lossless) bitstream header.
		/// </summary>
		static void ReadWebPSize(byte[] b, string path, out int width, out int height)
		{
			width = height = 0;
			if (b.Length < 30 || Ascii(b, 0) != "RIFF" || Ascii(b, 8) != "WEBP")
			{
				throw new InvalidDataException("GIPHY stand-in: " + path + " is not a WebP file");
			}
			bool sized = false;
			int pos = 12;
			while (pos + 8 <= b.Length)
			{
				string fourcc = Ascii(b, pos);
				int size = b[pos + 4] | b[pos + 5] << 8 | b[pos + 6] << 16 | b[pos + 7] << 24;
				int data = pos + 8;
				if (size < 0 || data + size > b.Length)
				{
					break;
				}
				if (!sized && fourcc == "VP8X" && size >= 10)
				{
					width = 1 + (b[data + 4] | b[data + 5] << 8 | b[data + 6] << 16);
					height = 1 + (b[data + 7] | b[data + 8] << 8 | b[data + 9] << 16);
					sized = true;
				}
				else if (!sized && fourcc == "VP8 " && size >= 10 && b[data + 3] == 0x9d && b[data + 4] == 0x01 && b[data + 5] == 0x2a)
				{
					width = (b[data + 6] | b[data + 7] << 8) & 0x3fff;
					height = (b[data + 8] | b[data + 9] << 8) & 0x3fff;
					sized = true;
				}
				else if (!sized && fourcc == "VP8L" && size >= 5 && b[data] == 0x2f)
				{
					int bits = b[data + 1] | b[data + 2] << 8 | b[data + 3] << 16 | b[data + 4] << 24;
					width = 1 + (bits & 0x3fff);
					height = 1 + ((bits >> 14) & 0x3fff);
					sized = true;
				}
				// Chunks are padded to an even length.
				pos = data + size + (size & 1);
			}
			if (!sized || width <= 0 || height <= 0)
			{
				throw new InvalidDataException("GIPHY stand-in: no canvas size in WebP file " + path);
			}
		}

		static string Ascii(byte[] b, int at)
		{
			return System.Text.Encoding.ASCII.GetString(b, at, 4);
		}
	}
}
