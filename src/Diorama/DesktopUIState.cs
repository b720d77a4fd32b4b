/*
 * Keeps one panel of a tabbed desktop UI open at a time. Each TabInfo pairs a Tab value with its
 * panel and button, and the buttons call OpenTab while this component is enabled. Start closes
 * every panel and opens DepthPicture, which sets currentTab before any button use. A panel that
 * carries a SearchManager also gets its header text and search mode set each time it opens.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Diorama
{
	public class DesktopUIState : MonoBehaviour
	{
        [System.Serializable]
        public class TabInfo
        {
            public string headerText;
            public Tab tabType;
            public GameObject parentObject;
            public Button button;
            public SearchManager.SearchMode searchMode;

            bool open;

            public string name => headerText;

            internal void SetOpened(bool bOpen)
            {
                parentObject.SetActive(bOpen);
                if (bOpen)
                {
                    var search = parentObject.GetComponent<SearchManager>();
                    if (search)
                    {
                        if (search.header)
                            search.header.text = headerText;

                        search.SetSearchMode(searchMode, null);
                    }
                }
                open = bOpen;
            }
        }
        public enum Tab
        {
            DepthPicture,
            Background,
            Stickers,
            Words,
            Effects,
            Settings
        }
        [Header("Tabs")]
        public List<TabInfo> tabs;
        [Header("Popups")]

        int currentTab = 0;
        /// <summary>
        /// Assumes tabs is not empty; currentTab starts at index 0.
        /// </summary>
        TabInfo CurrentTab => tabs[currentTab];
        Tab CurrentTabType => CurrentTab.tabType;


        private void OnEnable()
        {
            foreach (var tb in tabs)
            {
                if (tb.button)
                    tb.button.onClick.AddListener(() =>
                    {
                        OpenTab(tb.tabType);
                    });
            }
        }
        private void OnDisable()
        {
            foreach (var tb in tabs)
            {
                // Removes every listener added at runtime to these buttons, not only the ones
                // added in OnEnable.
                if (tb.button)
                    tb.button.onClick.RemoveAllListeners();
            }
        }

        void Start()
        { 
            foreach (var tab in tabs)
                tab.SetOpened(false);

            OpenTab(Tab.DepthPicture);
        }

        public void OpenTab(Tab tabType)
        {
            // The current panel is closed first. If no entry matches tabType, every panel stays
            // closed and currentTab is unchanged. With duplicate tab types, the first match wins.
            CurrentTab.SetOpened(false);
        
            for (int i = 0; i < tabs.Count; i++)
            {
                if (tabs[i].tabType == tabType)
                {
                    tabs[i].SetOpened(true);
                    currentTab = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Parameterless shortcuts to OpenTab.
        /// </summary>
        public void OpenTabDepth()
        {
             OpenTab(Tab.DepthPicture);
        }

        public void OpenTabBG()
        {
             OpenTab(Tab.Background);
        }

        public void OpenTabStickers()
        {
             OpenTab(Tab.Stickers);
        }

        public void OpenTabWords()
        {
             OpenTab(Tab.Words);
        }

        public void OpenTabSettings()
        {
             OpenTab(Tab.Settings);
        }
    }
}
