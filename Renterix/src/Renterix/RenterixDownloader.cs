using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace Renterix
{
    //Class that acts as MonoBehavior to download ad replacement content from the Renterix server
    //Most of the code associated with this one compenent
    public class RenterixDownloader : MonoBehaviour
    {
        //Keep a list of queed up downloads
        List<ReplacementImage> m_queuedDownloads = new List<ReplacementImage>();

        //A singleton to grab from anywhere
        public static RenterixDownloader s_downloader = null;

        //Stores an array of related ReplacementImages
        public class ReplacementImage
        {
            public string guid;
            public string url;          //Url for image
            public string campaign;     //Campaign guid (only used for brand choice or brand recall)
            public string color;        //Color of the image border (only used for brand choice)
            public string aspectRatio;  //Only used for brand recall
            public bool cached;         //Whether or not the image has been cached
            public bool downloaded;         //Whether or not the image has been downloaded successfully
            public bool downloadFailed;     //Set to true if the download failed
            public int priority;            //Used for quick download

            public ReplacementImage()
            {
                guid = null;
                url = null;
                downloaded = false;
                downloadFailed = false;
                cached = false;
                campaign = "";
                color = "255,255,255";
                priority = 0;
            }
        }

        //Keeps information for how to swap mesh renderer materials with replacement image meshes
        //In the case of brand choice and brand recall, placementKey should be fixed at "BRAND_CHOICE_OR_RECALL"
        public class PlacementTable
        {
            public int nImages;                 //Number of crosspromotion image replacements available for this placement
            public ReplacementImage[] images;   //Has nImages elements
            public int group;                   //Used to chose image for split-screen (0 or 1)
            public string key;                  //The key corresponding to this placement ("" for the mesh renderer texture, "channel_0_0" for normal map, ...)
            public string aspectRatio;          //aspectRatio ("2:1", "4:1" or "": only used for brand choice or brand recall)
            public int lastShown;               //Used when multipleReplacements is true (-1 to default to index 0)
            public bool bReady;     //TextureCycle per placement (indicated ready for display if any downloaded)

            public PlacementTable()
            {
                nImages = 0;
                images = null;
                key = "";
                group = -1;
                aspectRatio = "";
                bReady = false;
            }
        }

        ReplacementImage[] m_choices = null;
        ReplacementImage[] m_recalls = null;

        PlacementTable[] m_tables = null;

        //Set in ParseJson and when a download (image) finishes so we can start the next one
        bool m_bStartNextDownload = false;

        // Use this for initialization
        void Start()
        {
            // Other components reach the downloader only through this static, so it stays null
            // until this Start has run; a duplicate manager's downloader leaves a live one in place.
            if (s_downloader == null)
            {
                s_downloader = this;
            }
        }

        //Build up the m_PlacementTable list
        public void ParseJson(string json)
        {
            // With no placements, readiness is signalled at once and any choices or recalls in the
            // JSON are never parsed or queued.
            int nPlacements = RenterixManager.JsonFindInt("num_placements", json);
            if (nPlacements == 0)
            {
                RenterixManager.OnReady();
                return;
            }

            m_tables = new PlacementTable[nPlacements];

            //Parse placements
            for (int i = 0; i < nPlacements; i++)
            {
                m_tables[i] = new PlacementTable();

                // Placement keys are zero-padded to two digits, p00 through p99.
                string pText = RenterixManager.JsonFindJson(string.Format("p{0:D2}", i), json);

                if (pText != null)
                {
                    m_tables[i].key = RenterixManager.JsonFindString("key", pText);
                    m_tables[i].nImages = RenterixManager.JsonFindInt("num_images", pText);
                    m_tables[i].group = RenterixManager.JsonFindInt("group", pText);
                    m_tables[i].aspectRatio = RenterixManager.JsonFindString("ar", pText);

                    if (m_tables[i].nImages > 0)
                    {
                        m_tables[i].images = new ReplacementImage[m_tables[i].nImages];
                        for (int j = 0; j < m_tables[i].nImages; j++)
                        {
                            // Image keys use a single digit, so i0 through i9 are distinct; larger
                            // indexes simply produce longer keys.
                            string cText = RenterixManager.JsonFindJson(string.Format("i{0:D1}", j), pText);
                            if (cText != null)
                            {
                                // A missing image entry leaves a null in the images array.
                                m_tables[i].images[j] = new ReplacementImage();

                                m_tables[i].images[j].campaign = RenterixManager.JsonFindString("campaign", cText);
                                m_tables[i].images[j].guid = RenterixManager.JsonFindString("guid", cText);
                                m_tables[i].images[j].url = RenterixManager.JsonFindString("url", cText);
                                m_tables[i].images[j].color = RenterixManager.JsonFindString("color", cText);

                                m_tables[i].images[j].aspectRatio = m_tables[i].aspectRatio;
                                // The priority is the image's position within its placement; it is
                                // stored only and not read in this file.
                                m_tables[i].images[j].priority = j;

                                m_queuedDownloads.Add(m_tables[i].images[j]);
                            }
                        }
                    }
                }

            }

            //Parse brand-choices
            string choicesText = RenterixManager.JsonFindJson("choices", json);
            if (choicesText != null)
            {
                int nChoices = RenterixManager.JsonFindInt("num", choicesText);
                if (nChoices > 0)
                {
                    m_choices = new ReplacementImage[nChoices];
                    for (int i = 0; i < nChoices; i++)
                    {
                        // Each slot starts with an empty ReplacementImage, so a missing entry
                        // leaves a blank, unqueued image rather than a null; it is replaced when
                        // the entry is found.
                        m_choices[i] = new ReplacementImage();
                        string cText = RenterixManager.JsonFindJson("i" + i, choicesText);
                        if (cText != null)
                        {
                            m_choices[i] = new ReplacementImage();

                            m_choices[i].campaign = RenterixManager.JsonFindString("campaign", cText);
                            m_choices[i].guid = RenterixManager.JsonFindString("guid", cText);
                            m_choices[i].url = RenterixManager.JsonFindString("url", cText);
                            m_choices[i].color = RenterixManager.JsonFindString("color", cText);

                            m_choices[i].priority = 0;
                            // Every choice and recall is tagged 2:1, which
                            // GetImageDataByCampaignAndAR relies on when finding the correct
                            // recall.
                            m_choices[i].aspectRatio = "2:1";

                            m_queuedDownloads.Add(m_choices[i]);
                        }
                    }
                }
            }

            //Parse brand-recalls
            string recallsText = RenterixManager.JsonFindJson("recalls", json);
            if (recallsText != null)
            {
                int nRecalls = RenterixManager.JsonFindInt("num", recallsText);
                if (nRecalls > 0)
                {
                    m_recalls = new ReplacementImage[nRecalls];
                    for (int i = 0; i < nRecalls; i++)
                    {
                        m_recalls[i] = new ReplacementImage();
                        string cText = RenterixManager.JsonFindJson("i" + i, recallsText);
                        if (cText != null)
                        {
                            m_recalls[i] = new ReplacementImage();

                            m_recalls[i].campaign = RenterixManager.JsonFindString("campaign", cText);
                            m_recalls[i].guid = RenterixManager.JsonFindString("guid", cText);
                            m_recalls[i].url = RenterixManager.JsonFindString("url", cText);
                            m_recalls[i].color = RenterixManager.JsonFindString("color", cText);

                            m_recalls[i].priority = 0;
                            m_recalls[i].aspectRatio = "2:1";

                            m_queuedDownloads.Add(m_recalls[i]);
                        }
                    }
                }
            }

            // Downloading starts on the next Update rather than inside the parse.
            m_bStartNextDownload = true;
        }

        public int GetNumChoices()
        {
            if (m_choices == null)
            {
                return 0;
            }
            return m_choices.Length;
        }

        void PrintTables()
        {
            if (m_tables == null)
            {
                return;
            }

            for (int i = 0; i < m_tables.Length; i++)
            {
                DebugDownload("p" + i + ": key= " + m_tables[i].key);
                for (int j = 0; j < m_tables[i].nImages; j++)
                {
                    DebugDownload("   i" + j + ": c=" + m_tables[i].images[j].campaign + "  g=" + m_tables[i].images[j].guid);
                }
            }
        }

        void DownloadNextImage()
        {
            while (m_queuedDownloads.Count > 0)
            {
                ReplacementImage ri = m_queuedDownloads[0];
                // Downloaded and failed items are removed in this loop, so each image is attempted
                // only once.
                if (ri.downloaded)
                {
                    //If replacement is already downloaded, pop it off the queue
                    m_queuedDownloads.Remove(ri);
                    continue;
                }
                if (ri.downloadFailed)
                {
                    //Once a file has failed, remove it from the queue and move on to the next one
                    m_queuedDownloads.Remove(ri);
                    continue;
                }

                //Before downloading the texture, make sure the ImageData doesn't already exist.
                if (RenterixImageData.s_imageData.GetImageData(ri.guid) != null)
                {
                    ri.downloaded = true;
                    m_queuedDownloads.Remove(ri);
                    continue;
                }

                //See if there is a cached texture
                string textureUrl = RenterixSender.s_sender.GetSaver().GetTextureCacheURL(ri.guid);
                if (textureUrl == null)
                {
                    //No cached texture - download it
                    textureUrl = ri.url;
                }
                else
                {
                    ri.cached = true;
                }

                StartCoroutine(DownloadImage(textureUrl, ri));

                //Only download one image at a time (the next one starts once this download finishes)
                break;
            }

            // This is also reached when the queue was already empty, so readiness is reported even
            // with nothing to download.
            if (m_queuedDownloads.Count == 0)
            {
                OnAllImagesDownloaded();
            }
        }

        IEnumerator DownloadImage(string url, ReplacementImage ri)
        {
            UnityWebRequest www = UnityWebRequestTexture.GetTexture(url);
            MethodInfo pfn = RenterixSender.s_sender.GetSendMethod();

            // The send method is obtained by reflection from the sender and its result is yielded,
            // so the coroutine waits until the request finishes.
            yield return pfn.Invoke(www, null);
            // Either way the request is disposed and the next download is signalled, so one
            // failure does not stall the queue.
            if (www.error != null)
            {
                RenterixManager.Warn("Can't download texture from " + url);
                ri.downloadFailed = true;
            }
            else
            {
                DebugDownload("Success: " + url);

                RenterixImageData.ImageData id = RenterixImageData.s_imageData.SetTexture(ri.guid,ri.campaign,ri.color,ri.aspectRatio,((DownloadHandlerTexture)www.downloadHandler).texture);

                ri.downloadFailed = false;
                ri.downloaded = true;

                //If the texture is not cached, store it
                if (!ri.cached)
                {
                    RenterixSender.s_sender.GetSaver().CacheTexture(ri.guid, id.texture);
                }
            }

            www.Dispose();

            m_bStartNextDownload = true;
        }


        public RenterixImageData.ImageData GetCurrentPlacementImageData(string placementKey)
        {
            if (placementKey == "")
            {
                return null;
            }
            if (m_tables== null)
            {
                return null;
            }

            //See if this placement is ready to show
            string campaignGuid = RenterixManager.GetBrandChoiceCampaignGuid();
            for (int i = 0; i < m_tables.Length; i++)
            {
                if (m_tables[i].key == placementKey)
                {
                    if (m_tables[i].nImages == 0)
                    {
                        return null;
                    }

                    // Once a brand has been chosen, its image with the placement's aspect ratio
                    // takes priority over the normal cycle.
                    if (campaignGuid != null)
                    {
                        RenterixImageData.ImageData id = RenterixImageData.s_imageData.GetImageDataByCampaignAndAR(campaignGuid, m_tables[i].aspectRatio);
                        if (id != null)
                        {
                            return id;
                        }
                    }

                    //Pick the image for the current texture cycle
                    int index = RenterixManager.GetTextureCycleIndex() % m_tables[i].nImages;
                    ReplacementImage ri = m_tables[i].images[index];
                    if (ri == null)
                    {
                        //The server listed more images than it gave entries for
                        return null;
                    }

                    //Return the proper image data
                    return RenterixImageData.s_imageData.GetImageData(ri.guid);
                }
            }

            return null;
        }

        bool CheckAllPlacementsReady()
        {
            //Check that the first image of each placement has finished downloading or failed
            for (int i = 0; i < m_tables.Length; i++)
            {
                if (m_tables[i].nImages != 0)
                {
                    // Only the first image of each placement is checked, since a placement can
                    // show once that one is settled.
                    if (!m_tables[i].images[0].downloaded && !m_tables[i].images[0].downloadFailed)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public void OnAllPlacementsReady()
        {
            RenterixReplace.ApplyAllTextures();
        }

        private void OnAllImagesDownloaded()
        {
            OnAllPlacementsReady();

            RenterixSender.s_sender.GetSaver().PurgeOldImages();

            RenterixManager.OnReady();
        }

        public void DebugDownload(string msg)
        {
        }

        public ReplacementImage[] GetAvailableChoices()
        {
            return m_choices;
        }

        public ReplacementImage[] GetAvailableRecalls()
        {
            return m_recalls;
        }

        void Update()
        {
            //Do nothing while paused
            if (RenterixManager.m_bPaused)
            {
                return;
            }

            //Start the next download if we are currently waiting
            if (m_bStartNextDownload)
            {
                DownloadNextImage();
                // The flag is cleared after the call; a download that completes within that call
                // would have its signal lost.
                m_bStartNextDownload = false;
            }
        }
    }
}
