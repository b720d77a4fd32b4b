/*
 * Shows search results as thumbnails in fixed layout slots: hovering one previews it, clicking
 * adds it to the scene, and dragging pulls it out as a prop. On the first enable it reads the
 * position and size of each active placeholder child under the ItemParent transforms into
 * ResultSlot entries, and then destroys the placeholders. OnSearching fills every slot with a
 * blank item. OnSearchResults then rebuilds the parallel urls, authors, aspects and items arrays
 * by slot index and assigns URLs to the new items, all at once or spaced out over time.
 * CreateThumbnails builds the same layout from a given list of URLs or files, and in RGBD mode it
 * adds a trailing "new photo" item. Each frame, Update raycasts the mouse and uses the hovers map
 * to find which result to preview.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.IO;

namespace Diorama
{
    public class GIFList : MonoBehaviour
    {
        public GameObject ItemPrefab;
        /// <summary>
        /// Each non-null parent's active children, read on the first enable, become result slots in
        /// parent order and then child order; null entries are skipped.
        /// </summary>
        public Transform[] ItemParent;
        public TimelineStage stage;
        public GameObject PreviewsParent;
        public CanvasGroup ThumbnailsGroup;
        public WebPAnimator previewPropAnimator;
        public WebPAnimator previewBackgroundAnimator;
        public GameObject addedToScenePopup;
        public GameObject NewItemPrefab;
        /// <summary>
        /// The number of results shown is also capped by the number of slots, so the smaller of the
        /// two wins.
        /// </summary>
        public int MaxResultsToShow = 8;
        public bool destroyChildrenOnStart = true;
        /// <summary>
        /// When true, URLs are given to items one every 0.1 s of real time by SetItemURLS instead
        /// of all in the same frame.
        /// </summary>
        public bool WaitBetweenFramesWhileLoading = true;
        /// <summary>
        /// The thumbnails group uses this alpha while a prop is dragged, and goes back to 1 when
        /// dragging stops.
        /// </summary>
        public float thumbnailsAlphaWhileDragging = 0.03f;

        private PropPlacer placer;
        /// <summary>
        /// urls, aspects and authors are parallel arrays indexed by result slot; a null urls means
        /// no results are available, which HasURLFor checks.
        /// </summary>
        private string[] urls;
        private float[] aspects;
        private string[] authors;
        private string lastSearchTerm;
        private GIFYSearch searcher;
        private SetDesign setDesign;
        /// <summary>
        /// Holds one entry per shown result; after CreateThumbnails it has one extra trailing
        /// entry, which is used for the new-photo button in RGBD mode.
        /// </summary>
        private AssetListItem[] items;
        public enum PreviewType { Prop, Background, RGBDImage };
        private PreviewType previewType = PreviewType.Prop;
        private UIState uiState;
        private SearchManager searchManager;
        /// <summary>
        /// Holds the slot index of a result just dragged out, so that the click ending that drag on
        /// the same item is not also treated as an add; -1 means none.
        /// </summary>
        private int ignoreNextClick = -1;

        /// <summary>
        /// Records the layout of one original placeholder, so that later items can be placed at the
        /// same local position and size under the same parent.
        /// </summary>
        internal struct ResultSlot
        {
            internal Transform itemParent;
            internal Vector3 pos;
            internal Vector2 size;
        }
        List<ResultSlot> resultSlots = new List<ResultSlot>();
        /// <summary>
        /// Returns the first non-null entry of ItemParent, or null when every entry is null or the
        /// array is empty.
        /// </summary>
        private Transform GetFirstItemParent()
        {
            foreach (Transform i in ItemParent)
                if (i)
                    return i;
            return null;
        }

        /// <summary>
        /// Slots are read only on the first OnEnable, because the placeholders they come from may
        /// be destroyed right after; later enables call RestorePositions instead.
        /// </summary>
        bool initialized = false;

        private void OnEnable()
        {
            if (!initialized)
            {
                setDesign = FindObjectOfType<SetDesign>();
                uiState = FindObjectOfType<UIState>();
                searcher = GetComponent<GIFYSearch>();
                searchManager = GetComponent<SearchManager>();
                if (stage == null)
                    stage = FindObjectOfType<TimelineStage>();
                if (placer == null)
                    placer = FindObjectOfType<PropPlacer>();   

                // create a structure with the parent transform & position.
                foreach (Transform itemParent in ItemParent)
                {
                    if (itemParent)
                    {
                        foreach (Transform itemParentChild in itemParent)
                        {
                            // Only active children become slots, so the number of slots equals the
                            // number of active placeholders at that moment.
                            if ( itemParentChild.gameObject.activeSelf)
                            {
                                resultSlots.Add(new ResultSlot
                                {
                                    itemParent = itemParent,
                                    pos = itemParentChild.transform.localPosition,
                                    size = itemParentChild.GetComponent<RectTransform>().sizeDelta
                                });
                            }
                        }
                    }
                }

                if ( destroyChildrenOnStart )
                {
                    // The placeholders are destroyed after their layout is read, so resultSlots is
                    // the only remaining record of that layout.
                    DestroySearchResultThumbnails();
                }

                initialized = true;
            } else
            {
                RestorePositions();
            }

            // Each subscription here has a matching removal in OnDisable, so handlers do not pile
            // up across repeated enables.
            if ( searcher )
            {
                searcher.onSearching += OnSearching;
                searcher.onSearchResults += OnSearchResults;
            }
            if ( placer)
            {
                placer.StartedDraggingProp += OnStartedDraggingProp;
                placer.StoppedDraggingProp += OnStoppedDraggingProp;
            }
            // Every enable starts with the thumbnails fully visible and no preview showing.
            SetDraggingVisibility( false );
            ClearPreview();
        }

        private void OnDisable()
        {
            if ( searcher )
            {
                searcher.onSearching -= OnSearching;
                searcher.onSearchResults -= OnSearchResults;
            }
            if (placer)
            {
                placer.StartedDraggingProp -= OnStartedDraggingProp;
                placer.StoppedDraggingProp -= OnStoppedDraggingProp;
            }
        }

        /// <summary>
        /// Detaches the click listeners, delete listeners and PointerDown handlers from the items
        /// that are still alive; items that are already destroyed are skipped.
        /// </summary>
        private void OnDestroy()
        {
            if ( items != null )
                foreach ( var it in items )
                {
                    var b = it ? it.button : null;
                    if ( b != null )
                    {
                        b.onClick.RemoveAllListeners();

                        if ( it.deleteButton )
                        {
                            it.deleteButton.onClick.RemoveAllListeners();
                        }

                        if (b.gameObject && b.gameObject.GetComponent<PointerEvents>() != null)
                        {
                            b.gameObject.GetComponent<PointerEvents>().PointerDown = null;
                        }
                    }
                }
        }

        /// <summary>
        /// Adds result n to the scene through a UIState operation chosen by previewType, after
        /// showing a popup that floats up from the item.
        /// </summary>
        void OnGIFClicked( int n )
        {
            // A drag from this item set ignoreNextClick, so the click that follows is swallowed
            // once and the flag is reset; in the second-screen UI this check is skipped.
            if (!UIState.SecondScreenUI && ignoreNextClick != -1 && n == ignoreNextClick)
            {
                ignoreNextClick = -1;
                return;
            }
            

            ClearPreview();

            // This is false between OnSearching and the arrival of results, and for indexes past
            // the result count; the method only logs and returns.
            if ( !HasURLFor(n) )
            {
                Debug.Log( "no url for " + n );
                if ( urls != null )
                {
                    Debug.Log( "urls: " + urls.Length + " " + urls );
                }
                return;
            }

            string url = urls[n];

            // display a "added!" animation popup
            if (addedToScenePopup)
            {
                var item = items[n];
                // The popup spawns 1.5 units toward negative z from the item and is parented to
                // it; after 0.5 s it rises 1 unit over 1 s and then destroys itself.
                var popup = Instantiate(addedToScenePopup, item.transform.position + Vector3.forward * -1.5f, Quaternion.identity, item.transform);
                popup.LeanMoveY(popup.transform.position.y + 1.0f, 1.0f).setDelay(0.5f).setEaseInCirc().setDestroyOnComplete(true);
            }


            if (previewType == PreviewType.Prop)
            {
                if ( searchManager.mode == SearchManager.SearchMode.Prop )
                    Analytics.AddedProp(false);
                else if ( searchManager.mode == SearchManager.SearchMode.WordArt )
                    Analytics.AddedWordart(false);

                // Aspect falls back to 1 and author to empty when those arrays are shorter than
                // urls. _CreateThumbnailsCoro leaves a local item's author null.
                UIState.Do( UIState.Op.AddProp, new UIState.Ops.AddProp{
                    url = url, 
                    aspect = aspects != null && n < aspects.Length ? aspects[n] : 1.0f,
                    author = ( authors != null && n < authors.Length ) ? authors[n] : "",
                    searchTerm = lastSearchTerm
                } );
            }
            else if (previewType == PreviewType.Background)
            {
                // authors is indexed directly here, unlike the Prop branch above.
                UIState.Do( UIState.Op.SetBG, new UIState.Ops.SetBG{ url = url, author = authors[n] } );
            }
            else if (previewType == PreviewType.RGBDImage)
            {
                UIState.Do(UIState.Op.SetRGBDImage, new UIState.Ops.SetRGBDImage{ colorFilename = url } );
            } else
            {
                // Any previewType value other than the three enum members ends up here.
                throw new System.NotImplementedException( "unexpected previewType " + previewType );
            }
        }

        /// <summary>
        /// A reused list that RaycastMouse refills every frame.
        /// </summary>
        List<RaycastResult> raycastResults = new List<RaycastResult>();
        /// <summary>
        /// Previews the first raycast hit that is a registered result item; when no hit matches,
        /// the preview is cleared, which also restores the set background each frame.
        /// </summary>
        void Update()
        {
            CustomInputModule.RaycastMouse(raycastResults);
            int hoverIndex;
            foreach (RaycastResult raycastResult in raycastResults)
            {
                if ( hovers.TryGetValue(raycastResult.gameObject, out hoverIndex) )
                {
                    ShowPreview( hoverIndex );
                    return;
                }
            }
            ClearPreview();
        }

        /// <summary>
        /// In Prop mode it shows the prop animator with the x scale set from the image aspect; in
        /// Background mode it shows the background animator and also previews the image on the set;
        /// in RGBDImage mode it does nothing.
        /// </summary>
        void ShowPreview( int n )
        {
            if ( !HasURLFor( n) )
            {
                return;
            }

            if ( previewType == PreviewType.Prop )
            {
                previewPropAnimator.enabled = true;
                previewPropAnimator.gameObject.SetActive(true);

                // This runs every frame while an item is hovered. The callback sets the scale from
                // the loaded aspect, for example aspect 2 gives (2, 1, 1) before
                // PropPlacer.ClampScale.
                previewPropAnimator.LoadURLIfDifferent(urls[n], (float aspect) =>
                {
                    previewPropAnimator.transform.localScale = PropPlacer.ClampScale( new Vector3( aspect, 1.0f, 1.0f ) );
                }, true, null );
            } else if ( previewType == PreviewType.Background )
            {
                previewBackgroundAnimator.enabled = true;
                previewBackgroundAnimator.transform.parent.gameObject.SetActive(true);
            
                previewBackgroundAnimator.LoadURLIfDifferent(urls[n], null, false, null);
                if (setDesign)
                    setDesign.PreviewBackgroundGIF(urls[n]);
            }
        }

        /// <summary>
        /// Hides both preview animators and asks SetDesign, when present, to restore the real
        /// background.
        /// </summary>
        void ClearPreview()
        {
            previewPropAnimator.gameObject.SetActive(false);
            previewBackgroundAnimator.transform.parent.gameObject.SetActive(false);

            if (setDesign)
                setDesign.RestoreBackgroundGIF();
        
        }

        /// <summary>
        /// While a drag is in progress the previews are hidden and the thumbnails are dimmed to
        /// thumbnailsAlphaWhileDragging; otherwise the previews show and the alpha is 1.
        /// </summary>
        void SetDraggingVisibility(bool bDragging)
        {
            PreviewsParent.SetActive(!bDragging);

            ThumbnailsGroup.alpha = bDragging ? thumbnailsAlphaWhileDragging : 1.0f;
        }

        void OnGIFBeginDrag( int n )
        {
        }

        void OnGIFEndDrag( int n, bool broken )
        {
            SetDraggingVisibility( false );
        }


        void OnStartedDraggingProp( PlaceableProp prop )
        {
            SetDraggingVisibility(true);
        }
        void OnStoppedDraggingProp( PlaceableProp prop )
        {
            // otherwise we can't assume we're the same object & we cant restore position...
            if (!gameObject.activeInHierarchy)
                return;

            SetDraggingVisibility(false);
        }

        /// <summary>
        /// Stores the prop that PropPlacer created from the most recent drag out of the results.
        /// </summary>
        GameObject newPropDraggedFromResults;
        /// <summary>
        /// Creates a prop attached to the mouse from the slot's URL, aspect and author plus the
        /// last search term, and marks the slot so the click that ends the drag is ignored.
        /// </summary>
        void OnGIFDragged( int n)
        {
            if ( !HasURLFor(n) )
                return;

            newPropDraggedFromResults = placer.AddPropAttachedToMouse(urls[n], aspects[n], authors[n], lastSearchTerm);
            ignoreNextClick = n;

            ClearPreview();

            PreviewsParent.SetActive(false);
            if (searchManager.mode == SearchManager.SearchMode.Prop)
            {
                Analytics.AddedProp(true);
            } else if (searchManager.mode == SearchManager.SearchMode.WordArt)
            {
                Analytics.AddedWordart(true);
            }
        }

        /// <summary>
        /// Runs when a search starts. Setting urls to null first makes HasURLFor reject hovers and
        /// clicks until results arrive.
        /// </summary>
        void OnSearching()
        {
            urls = null;

            // clear existing ones quickly as the search begins...
            if (items != null)
                foreach (var item in items)
                {
                    if (item && item.webpAnimator)
                    {
                        item.webpAnimator?.CancelLoad();
                    }
                }

            // Clearing hovers stops Update from previewing items that are about to be destroyed.
            hovers.Clear();

            DestroySearchResultThumbnails();
            ClearPreview();

            // Every slot gets a bare placeholder with no listeners, whatever the value of
            // MaxResultsToShow. These placeholders are not stored in items, and OnSearchResults
            // destroys them.
            for (int i = 0; i < resultSlots.Count; ++i)
            {
                int resultSlotIndex = i;
                ResultSlot slot = resultSlots[resultSlotIndex];

                GameObject newItem = Instantiate(ItemPrefab, slot.itemParent, false);
                newItem.transform.localPosition = slot.pos;
                RectTransform rt = newItem.GetComponent<RectTransform>();
                rt.sizeDelta = slot.size;
            }
        }

        /// <summary>
        /// Returns false while urls is null, for example during a search, and for slots beyond the
        /// number of results.
        /// </summary>
        bool HasURLFor(int index)
        {
            return urls != null && index < urls.Length;
        }



        /// <summary>
        /// Maps each search-result item's GameObject to its slot index for hover lookup;
        /// OnSearchResults fills it and OnSearching clears it.
        /// </summary>
        Dictionary<GameObject, int> hovers = new Dictionary<GameObject, int>();
        /// <summary>
        /// A reusable buffer holding only the results that report image data.
        /// </summary>
        List<GIFYAPI.GIFObject> gifs = new List<GIFYAPI.GIFObject>();

        /// <summary>
        /// Destroys every child of each non-null ItemParent, which covers placeholders, result
        /// items and popups parented to them.
        /// </summary>
        internal void DestroySearchResultThumbnails()
        {
            foreach (var itemParent in ItemParent)
            {
                if (itemParent)
                {
                    TransformUtils.DestroyAllChildren(itemParent);
                }
            }
        }

        /// <summary>
        /// Rebuilds the result items for the latest search. A token that does not match
        /// searchManager.lastSearchToken is dropped before anything is changed.
        /// </summary>
        void OnSearchResults(int token, string searchTerm, GIFYAPI.SearchResult networkGifs)
        {
            // ignore older results. an interesting thing is that we recycle tokens. each new burst of searches is a series of decreasing numbers
            if (token != searchManager.lastSearchToken)
            {
                return;
            }

            lastSearchTerm = searchTerm;

            gifs.Clear();
            foreach (var gif in networkGifs.data)
            {
                if (gif.HasImageData())
                    gifs.Add(gif);
            }

            // For example, with MaxResultsToShow 8, 12 results that have image data and 6 slots, 6
            // results are shown.
            int numResults = Mathf.Min(MaxResultsToShow, gifs.Count);
            numResults = Mathf.Min(resultSlots.Count, numResults);

            if (coro != null)
            {
                // Stopping the staggered URL assignment keeps it from writing into the arrays and
                // items built below.
                StopCoroutine(coro);
            }

            urls = new string[numResults];
            authors = new string[numResults];
            aspects = new float[numResults];
            items = new AssetListItem[numResults];

            DestroySearchResultThumbnails();
            ClearPreview();

            for (int i = 0; i < numResults; i++)
            {
                // The index is copied on each iteration so that every listener lambda below
                // captures its own slot rather than the shared loop variable.
                int resultSlotIndex = i;
                ResultSlot slot = resultSlots[resultSlotIndex];

                GameObject newItem = Instantiate(ItemPrefab, slot.itemParent, false);
                newItem.transform.localPosition = slot.pos;
                RectTransform rt = newItem.GetComponent<RectTransform>();
                rt.sizeDelta = slot.size;

                var item = items[i] = newItem.GetComponent<AssetListItem>();

                item.button.onClick.AddListener(() =>
                {
                    OnGIFClicked(resultSlotIndex);
                });
                item.DidDragGIF += url => OnGIFDragged(resultSlotIndex);
                item.DidEndDrag += broken => OnGIFEndDrag(resultSlotIndex, broken);

                var gif = gifs[resultSlotIndex];
                var gifo = gif.images.original;

                String fixed_height_still = null;
                fixed_height_still = gif.images.fixed_height_still.url;
                // The still-frame URL is passed to the item only when the original WebP's
                // webp_size is at least 10000; for example, a size of 8000 passes null.
                if (gifo.webp_size < 10000)
                {
                    fixed_height_still = null;
                }

                var url = gifo.webp; // note this could be a url or a filename... url.
                var author = gif.GetAuthor();

                urls[resultSlotIndex] = url;
                authors[resultSlotIndex] = author;

                if ( gifo.width == 0 )
                    Debug.Log( "zero width image for " + url );
                if ( gifo.height == 0 )
                    Debug.Log( "zero height image for " + url );
                // For example, a 480×270 original gives an aspect of about 1.78, which
                // OnGIFClicked and OnGIFDragged later pass on.
                aspects[resultSlotIndex] = (float)gifo.width / (float)gifo.height;

                item.SetOriginalSize( gifo.width, gifo.height );
                // AssignItemURL calls SetWebPURL again later with the same URL and a null still
                // frame, either at once or through SetItemURLS.
                item.SetWebPURL(url, fixed_height_still);

                hovers[newItem] = resultSlotIndex;

                // Items can be dragged out only in Prop mode and only outside the second-screen
                // UI.
                item.SetDraggable( previewType == PreviewType.Prop && (!UIState.SecondScreenUI) );
            }

            // loads in delay
            if (WaitBetweenFramesWhileLoading)
            {
                coro = SetItemURLS();
                StartCoroutine(coro);
            }
            else {
                for ( int i = 0; i < items.Length; ++i)
                {
                    AssignItemURL(i);
                }
            }
            // A pending CreateThumbnails run is stopped so it cannot replace these arrays and
            // items.
            if (createThumbnailsCoro != null)
                StopCoroutine(createThumbnailsCoro);
            createThumbnailsCoro = null;
        }

        /// <summary>
        /// Restarts thumbnail building for new_urls, stopping any run still in progress.
        /// </summary>
        public void CreateThumbnails(string[] new_urls)
        {
            if ( createThumbnailsCoro != null )
            {
                StopCoroutine(createThumbnailsCoro);
                createThumbnailsCoro = null;
            }
            createThumbnailsCoro = StartCoroutine( _CreateThumbnailsCoro( new_urls ) );
        }

        /// <summary>
        /// Instantiates CustomPrefab, or ItemPrefab when none is given, at the slot's parent,
        /// position and size, and returns its AssetListItem.
        /// </summary>
        AssetListItem InstantiateItemPrefabForResultSlot( ResultSlot resultSlot, GameObject CustomPrefab = null )
        {
            GameObject newItem = Instantiate(CustomPrefab ? CustomPrefab : ItemPrefab, resultSlot.itemParent, false);
            newItem.transform.localPosition = resultSlot.pos;
            RectTransform rt = newItem.GetComponent<RectTransform>();
            rt.sizeDelta = resultSlot.size;
            return newItem.GetComponent<AssetListItem>();
        }

        Coroutine createThumbnailsCoro = null;
        /// <summary>
        /// Builds items from a list of URLs or file paths in place of search results. Every aspect
        /// is set to 1, authors stay null, and hovers is not filled, so these items have no hover
        /// preview.
        /// </summary>
        IEnumerator _CreateThumbnailsCoro(string[] new_urls)
        {

            if (coro != null)
            { 
                StopCoroutine(coro);
            }

            int numResults = new_urls.Length;
            urls = new string[numResults];
            aspects = new float[numResults];
            authors = new string[numResults];
            // The extra entry holds the new-photo item in RGBD mode; in the other modes it stays
            // null.
            items = new AssetListItem[numResults+1];

            DestroySearchResultThumbnails();
            ClearPreview();

            for (int i = 0; i < numResults; ++i )
            {
                int resultSlotIndex = i;
                ResultSlot slot = resultSlots[resultSlotIndex];
                var newItem = items[i] = InstantiateItemPrefabForResultSlot(slot);
                newItem.button.onClick.AddListener(() =>
                {
                    OnGIFClicked(resultSlotIndex);
                });
                newItem.DidDragGIF += url => OnGIFDragged(resultSlotIndex);
                newItem.DidEndDrag += broken => OnGIFEndDrag(resultSlotIndex, broken);

                var url = new_urls[i];
                urls[resultSlotIndex] = url;// note this could be a url or a filename... url.

                aspects[resultSlotIndex] = 1.0f;

                if ( previewType == PreviewType.RGBDImage )
                {
                    newItem.webpAnimator.gameObject.SetActive(true);
                    newItem.webpAnimator.enabled = false;

                    RawImage targetRawImage = newItem.webpAnimator.GetComponent<RawImage>();

                    // This is checked before the load starts. The coroutine yields a frame only
                    // when the texture is not cached yet, so uncached loads are spread over
                    // frames.
                    bool waitAFrame = !TextureTools.hasLocalCachedTexture(url, 256);

                    StartCoroutine(
                        TextureTools.loadCachedLocalTexture( url, 256, targetRawImage, false, delegate {
                            // Hides the item's loading indicator once the texture is set, unless
                            // the item has been destroyed in the meantime.
                            if ( newItem && newItem.loading )
                                newItem.loading.SetActive( false );
                        })
                    );

                    if (waitAFrame)
                        yield return null;
                
                } else
                {
                    newItem.SetWebPURL(url, null);
                }
                newItem.SetDraggable( previewType == PreviewType.Prop );
                if (newItem.deleteButton)
                {
                    newItem.deleteButton.gameObject.SetActive(previewType == PreviewType.RGBDImage);
                    if (previewType == PreviewType.RGBDImage)
                        newItem.deleteButton.onClick.AddListener( () => { TryDeletePic( urls[resultSlotIndex] ); } );
                    
            
                }
            }

            // In RGBD mode, a new-photo item from NewItemPrefab takes the slot after the last URL
            // and opens the new-photo dialog when clicked.
            if ( previewType == PreviewType.RGBDImage )
            {
                int outIndex = numResults;
                var newItem = items[outIndex] = InstantiateItemPrefabForResultSlot(resultSlots[outIndex], NewItemPrefab);
                newItem.button.onClick.AddListener(UIState.Instance.ShowNewPhotoDialog);
                newItem.SetDraggable(false);           
            }

            yield return null;
        }

        bool UseHardcodedItemPositions { get { return UIState.SecondScreenUI; } }
        /// <summary>
        /// In the second-screen UI, this reapplies each existing item's slot position and size when
        /// the list is enabled again; null items and items without a slot are skipped.
        /// </summary>
        private void RestorePositions()
        {
            if ( !UseHardcodedItemPositions )
                return;
        
            if ( items == null)
                return;

            for (int outIndex = 0; outIndex < items.Length; ++outIndex)
            {
                AssetListItem it = items[outIndex];
                if ( it == null )
                    continue;
                if ( outIndex < resultSlots.Count)
                {
                    ResultSlot resultSlot = resultSlots[outIndex];
                    it.transform.localPosition = resultSlot.pos;
                    it.GetComponent<RectTransform>().sizeDelta = resultSlot.size;
                }
            }
        }

        /// <summary>
        /// Existing items are not rebuilt, so their draggability and delete buttons keep the
        /// settings they were created with.
        /// </summary>
        public void SetPreviewType( PreviewType type )
        {
            previewType = type;
            ClearPreview();
        }
        /// <summary>
        /// Assigns the URL only when index i has a URL, is within items, and its item still exists.
        /// </summary>
        void AssignItemURL( int i )
        {
            if ( HasURLFor(i) && i < items.Length && items[i] )
            {
                items[i].SetWebPURL(urls[i], null);
            }
        }

        IEnumerator coro;
        /// <summary>
        /// Assigns one URL every 0.1 s of unscaled time, so 8 results finish about 0.7 s after the
        /// start, and stops early once a new search sets urls to null.
        /// </summary>
        IEnumerator SetItemURLS()
        {
            if (urls != null)
                for (int i = 0; i < urls.Length; i++)
                {
                    AssignItemURL(i);

                    yield return new WaitForSecondsRealtime(0.1f);
                    if (urls == null)
                        break;
                }
            coro = null;
        }

        /// <summary>
        /// Asks for confirmation, then deletes the file and reruns the current search mode to
        /// refresh the list. On success it reports the deletion and sets the RGBD image to the
        /// first entry of urls, or an empty name when urls is empty.
        /// </summary>
        void TryDeletePic( string url )
        {
            Debug.Log( url );
        
            uiState.confirmDialog.Show("Delete this Depth Photo?", "Yes", () => {
                try {
                    File.Delete(url);
                    searchManager.SetSearchMode( searchManager.mode, null );


                    if (!File.Exists(url))
                    {   
                        uiState.confirmDialog.Show("Deleted!", "Thanks");
                        UIState.Do( UIState.Op.SetRGBDImage, new UIState.Ops.SetRGBDImage{ colorFilename = urls.Length > 0 ? urls[0] : "" } );
                    }
                    else
                    {
                        uiState.confirmDialog.Show("There was a problem deleting the file.", "Oh" );
                    }
                }
                catch(Exception e)
                {
                    // Any exception thrown by the delete or the refresh is shown in the dialog
                    // text.
                    uiState.confirmDialog.Show(String.Format("There was a problem deleting the file: \n{0}", e.ToString()), "Oh" );
                }
            }, "Cancel", () => {
                uiState.confirmDialog.Hide();
            } );
        }
    }
}
