/*
 * Runs a sticker search and spawns one copy of its own GameObject per result, laid out on a
 * spiral, with each copy loading a single WebP URL. When only singleURL is set, it just loads that
 * URL into the WebPAnimator.
 */
using UnityEngine;

namespace Diorama {
// search and place all the results
public class GIFYSearchTest : MonoBehaviour {
    public string searchTerm;
    public int N;
    public string singleURL; // from GIFY API

    bool waiting; // search is in progress

    void Start() {
        if (!string.IsNullOrEmpty(searchTerm)) {
            var giphy = GetComponent<GIFYSearch>();
            giphy.onSearchResults += OnResults;
            giphy.Search(searchTerm, GIFYSearch.SearchType.Stickers, 60, 0);
        }
        else if (!string.IsNullOrEmpty(singleURL)) {
            LoadURL(singleURL);
        }
    }

    void OnResults(int token, string searchTerm, GIFYAPI.SearchResult result) {
        StartCoroutine(LoadAll(result));
    }

    bool IsWaiting() { return waiting; }

    void LoadURL(string url) {
        var animator = GetComponent<WebPAnimator>();
        animator.LoadURL(url, (_) => {
            waiting = false;
        });
    }

    System.Collections.IEnumerator LoadAll(GIFYAPI.SearchResult result) {
        Debug.Log("got results " + result);
        yield return null; // eliminate one weird timing bug
        var count = result.data.Length;
        for (var i = 0; i < result.data.Length; i++) {
            var newObject = GameObject.Instantiate(gameObject);
            // The angle runs over two full turns and the radius grows by 0.05 per index. With 60
            // results, i = 15 gives angle π and radius 0.75, so that copy sits at (-0.75, 0).
            var newX = Mathf.Cos((i / (float) count) * Mathf.PI * 4) * (0.05f * i);
            var newY = Mathf.Sin((i / (float) count) * Mathf.PI * 4) * (0.05f * i);
            newObject.transform.position = new Vector3(newX, newY, 0);
            var searcher = newObject.GetComponent<GIFYSearchTest>();
            // Start has not yet run on the copy, so these two fields decide whether the copy
            // searches or loads one URL.
            searcher.searchTerm = null;
            searcher.singleURL = result.data[i].images.original.webp;
        }
        Destroy(gameObject);
    }
}
}
