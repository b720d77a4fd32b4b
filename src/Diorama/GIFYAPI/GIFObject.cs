/*
 * Describes one GIF result read from serialized data and answers two questions about it: whether
 * the original WebP rendition is usable, and which author text to show.
 */
using UnityEngine;

namespace Diorama.GIFYAPI
{
[System.Serializable]
public struct GIFObject
{
    public ImageURLs images;

	// atleast one of these is non-null and non-empty
    public string username;
    public string source_tld; // might contain useful website link
    public User user;

    public bool HasImageData()
    {
        return images.original.webp != null
            && images.original.webp.Length > 0
            && images.original.webp_size > 0
            && images.original.width > 0
            && images.original.height > 0
            ;
    }

    /// <summary>
    /// Tries username, then user.username, then source_tld, each skipped when null or empty;
    /// source_tld is returned as is, even if it is empty too.
    /// </summary>
    public string GetAuthor()
    {
        string author = username;
        if (string.IsNullOrEmpty(author))
        {
            author = user.username;
        }
        if(string.IsNullOrEmpty(author))
        {
            author = source_tld;
        }
        return author;
    }
}
}
