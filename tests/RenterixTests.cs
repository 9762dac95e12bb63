/*
 * Tests the Renterix ad plug-in end to end against a local server. Each test hands its body to
 * Engine.Run, which runs it on the engine thread with a fresh scene and data folder. The body
 * starts a server from a copy of the test data, often with its config text edited by string
 * replacement, connects the example scene and steps frames until a condition holds. Assertions
 * then read the plug-in's static helpers and the posts the server recorded. Some tests restart the
 * game within one body to check what carries across runs, such as the image cache. The last test
 * calls the JSON helpers directly, without the engine.
 */
using Renterix;
using RenterixServer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class RenterixTests
{
    /// <summary>
    /// Reads the image helper's static instance, so it needs a connected run; a guid with no image
    /// data gives null from GetImageData, and reading its texture then throws.
    /// </summary>
    static Texture2D TextureOf(string guid)
    {
        return RenterixImageData.s_imageData.GetImageData(guid).texture;
    }

    // The image of a two-image placement that the texture cycle shows now
    static Texture2D CycledTextureOf(string even, string odd)
    {
        // Example: with the cycle index at 3, 3 % 2 is 1, so the odd image is returned.
        return TextureOf(RenterixManager.GetTextureCycleIndex() % 2 == 0 ? even : odd);
    }

    static string PostTo(Server server, string path)
    {
        // A post is matched by its path followed by a space, so a longer path that starts with the
        // same letters does not count. The first match is returned, and RunUntil fails the test if
        // none arrives within its default ten seconds.
        Engine.RunUntil(() => server.Posts.Any(p => p.StartsWith(path + " ")));
        return server.Posts.First(p => p.StartsWith(path + " "));
    }

    static Server NoServer()
    {
        // The server is disposed before any scene uses its address, which the offline tests rely
        // on to get a failed connection.
        Server server = Engine.StartServer();
        server.Dispose();
        return server;
    }

    [Fact]
    public void Connecting_LoadsTheConfigAndSaysSuccess()
    {
        Engine.Run(() =>
        {
            using Server server = Engine.StartServer();
            List<string> statuses = new List<string>();
            // The callback is registered before connecting so that the single ready status is
            // caught; the assertion below expects exactly one call.
            RenterixManager.SetOnReadyCallback(statuses.Add);
            Engine.Connect(server);

            Assert.Equal(new[] { "Success" }, statuses);
            Assert.True(RenterixManager.IsSuccess());
            Assert.True(RenterixManager.IsFilled());
            Assert.Equal("Ads from the stand-in server", RenterixManager.GetMessageFromServer());
            string userId = RenterixManager.GetAppUserId();
            // The user id must also be kept in PlayerPrefs under this key.
            Assert.Equal(userId, PlayerPrefs.GetString("renterix_db.v1.app_user_id"));
            string config = PostTo(server, "/config");
            Assert.Contains("\"game\":\"example-game\"", config);
            Assert.Contains("\"uuid\":\"" + userId + "\"", config);

            // A reloaded scene's second manager goes away and leaves the first one's helpers in
            // charge, even when its own helpers start first (Unity starts objects in any order)
            object[] Helpers() => new object[] { RenterixImageData.s_imageData, RenterixDownloader.s_downloader, RenterixSender.s_sender, RenterixSampler.s_sampler };
            // Snapshot of the four helper instances, compared by reference once the second manager
            // is gone.
            object[] helpers = Helpers();
            GameObject secondObject = new GameObject("RenterixManager");
            // The object is inactive while the component is added and configured, and the manager
            // is disabled before activation, so the first step runs with it disabled and the
            // second with it enabled.
            secondObject.SetActive(false);
            RenterixManager second = secondObject.AddComponent<RenterixManager>();
            second.m_gameKey = "example-game";
            second.enabled = false;
            secondObject.SetActive(true);
            EngineLoop.Step(0.02f);
            second.enabled = true;
            EngineLoop.Step(0.02f);
            // Relies on the engine's overloaded ==, which reports a destroyed object as null.
            Assert.True(second == null);
            Assert.Equal(helpers, Helpers());
            // The first manager's images are still loaded after the second manager goes; every
            // test image is 16 pixels tall.
            Assert.Equal(16, TextureOf("banner-a").height);
        });
    }

    [Fact]
    public void Connecting_ToNoServer_SaysConnectionFailed()
    {
        Engine.Run(() =>
        {
            List<string> statuses = new List<string>();
            RenterixManager.SetOnReadyCallback(statuses.Add);
            Engine.Connect(NoServer());

            Assert.Equal(new[] { "Connection Failed" }, statuses);
            Assert.False(RenterixManager.IsSuccess());
            Assert.False(RenterixManager.IsFilled());
        });
    }

    [Fact]
    public void Images_AreDownloadedCachedAndPurged()
    {
        Engine.Run(() =>
        {
            // Pointing poster-d at a file that does not exist makes that one download fail. The
            // server is disposed before the checks, so they read only what the run has already
            // loaded.
            using (Server server = Engine.StartServer(c => c.Replace("/d.png", "/missing.png")))
            {
                Engine.Connect(server);
            }
            Assert.True(RenterixManager.IsSuccess());
            foreach (string guid in new[] { "banner-a", "banner-b", "poster-c", "choice-a", "choice-b", "choice-c", "recall-a", "recall-b", "recall-c" })
            {
                Assert.Equal(16, TextureOf(guid).height);
            }
            Assert.Null(RenterixImageData.s_imageData.GetImageData("poster-d"));
            string cache = Path.Combine(Application.persistentDataPath, "RenterixCache");
            // Nine files, one per image that downloaded; the failed poster-d leaves none.
            Assert.Equal(9, Directory.GetFiles(cache).Length);

            // The next run takes the images from the cache and purges those no longer listed
            Engine.Restart();
            // Lowering "num" from 3 to 2 drops the third choice, so choice-c is no longer listed
            // and its cached file is purged.
            using (Server server = Engine.StartServer(c => c.Replace("\"num\": 3", "\"num\": 2")))
            {
                Engine.Connect(server);
                Assert.All(RenterixDownloader.s_downloader.GetAvailableChoices(), choice => Assert.True(choice.cached));
            }
            // This server serves poster-d from its own file again, so it now loads, 32 pixels
            // wide.
            Assert.Equal(32, TextureOf("poster-d").width);
            Assert.False(File.Exists(Path.Combine(cache, "choice-c.png")));
            Assert.True(File.Exists(Path.Combine(cache, "poster-d.png")));
        });
    }

    [Fact]
    public void Placements_ShowTheirImages()
    {
        Engine.Run(() =>
        {
            using Server server = Engine.StartServer();
            AdScene scene = new AdScene(server.Address);
            // Set before the first step so the quad stays hidden from its first frame until the
            // plug-in is ready.
            scene.m_quad.m_hideUntilReady = true;
            EngineLoop.Step(0.02f);
            MeshRenderer quad = scene.m_quad.GetComponent<MeshRenderer>();
            Assert.False(quad.enabled);
            Engine.RunUntil(RenterixManager.IsReady);

            Assert.True(quad.enabled);
            Assert.Same(CycledTextureOf("poster-c", "poster-d"), quad.material.mainTexture);
            Sprite sprite = scene.m_sprite.GetComponent<SpriteRenderer>().sprite;
            Assert.Same(CycledTextureOf("banner-a", "banner-b"), sprite.texture);
            Assert.Equal(200, sprite.pixelsPerUnit);
            Assert.Same(CycledTextureOf("banner-a", "banner-b"), scene.m_image.GetComponent<Image>().sprite.texture);
            Assert.Equal(400 * 100 / (800f * 600), scene.m_image.ComputeSample(), 4);
            // A Screen Space Camera canvas with no camera is drawn like an overlay
            scene.m_image.GetComponentsInParent<Canvas>()[0].renderMode = RenderMode.ScreenSpaceCamera;
            Assert.Equal(400 * 100 / (800f * 600), scene.m_image.ComputeSample(), 4);
            // Looked up by placement key: "banner" is the key of the scene's sprite.
            Assert.Same(scene.m_sprite, RenterixReplace.FindByKey("banner"));

            // A placement that starts after the images are in gets its image at once
            RenterixTexture late = AdScene.CreateSprite("poster", Vector3.zero);
            // One frame is enough for the late placement to get its texture.
            EngineLoop.Step(0.02f);
            Assert.Same(CycledTextureOf("poster-c", "poster-d"), late.GetComponent<SpriteRenderer>().sprite.texture);
        });
    }

    [Fact]
    public void Placements_WithAdsOff_KeepTheirOwnImages()
    {
        Engine.Run(() =>
        {
            using Server server = Engine.StartServer();
            Sprite original = null;
            AdScene scene = Engine.Connect(server, s =>
            {
                // beforeStart runs before the frames that start the manager, so ads are off from
                // the start.
                s.m_manager.m_applyAds = false;
                original = s.m_sprite.GetComponent<SpriteRenderer>().sprite;
            });

            Assert.True(RenterixManager.IsSuccess());
            Assert.Same(original, scene.m_sprite.GetComponent<SpriteRenderer>().sprite);
            // With ads off, the quad's material and the UI image keep the empty values the scene
            // gave them.
            Assert.Null(scene.m_quad.GetComponent<MeshRenderer>().material.mainTexture);
            Assert.Null(scene.m_image.GetComponent<Image>().sprite);
        });
    }

    [Fact]
    public void Textures_CycleUntilStoppedOrPaused()
    {
        Engine.Run(() =>
        {
            using Server server = Engine.StartServer();
            AdScene scene = Engine.Connect(server);
            SpriteRenderer sprite = scene.m_sprite.GetComponent<SpriteRenderer>();
            int start = RenterixManager.GetTextureCycleIndex();

            // 100 steps of 0.1 s advance the cycle index by exactly one.
            Engine.RunFor(10);
            Assert.Equal(start + 1, RenterixManager.GetTextureCycleIndex());
            Assert.Same(CycledTextureOf("banner-a", "banner-b"), sprite.sprite.texture);
            // A manual cycle also advances the index, and the sprite follows it at once.
            RenterixManager.CycleTextures();
            Assert.Same(CycledTextureOf("banner-a", "banner-b"), sprite.sprite.texture);

            RenterixManager.SetAutoCycleTextures(false);
            Engine.RunFor(20);
            RenterixManager.SetAutoCycleTextures(true);
            RenterixManager.Pause();
            Engine.RunFor(20);
            // Start + 2 counts only the manual cycle: neither the 20 s with auto-cycling off nor
            // the 20 s of pause advanced the index.
            Assert.Equal(start + 2, RenterixManager.GetTextureCycleIndex());
            RenterixManager.Resume();
            Engine.RunFor(10);
            Assert.Equal(start + 3, RenterixManager.GetTextureCycleIndex());
        });
    }

    [Fact]
    public void Coverage_SamplesReachTheServer()
    {
        Engine.Run(() =>
        {
            using Server server = Engine.StartServer();
            Engine.Connect(server);
            // Waiting for a non-empty send JSON and then an empty one shows samples gathering and
            // then being sent and cleared.
            Engine.RunUntil(() => RenterixSampler.s_sampler.GetSendJson() != "");
            Engine.RunUntil(() => RenterixSampler.s_sampler.GetSendJson() == "");

            // Samples follow real time and sends game time, which runs faster here, so a send may
            // come before a placement's first sample
            Engine.RunUntil(() => server.Posts.Any(p => p.StartsWith("/samples ") && p.Contains("\"placement_key\":\"banner\"")));
            Assert.Contains("\"game\":\"example-game\"", PostTo(server, "/samples"));

            // Past the 256 samples that a placement keeps, the newest 256 are sent
            for (int i = 0; i < 300; i++)
            {
                // 300 identical samples for one placement, more than the 256 it keeps.
                RenterixSampler.s_sampler.RecordSample("many", "image", "campaign", 0.25f, 0.5f);
            }
            // Every one of these identical samples appears in the JSON as the same text ending in
            // "3FFF,", so splitting on it gives one more part than there are samples.
            Assert.Equal(256, RenterixSampler.s_sampler.GetSendJson().Split("3FFF,").Length - 1);
        });
    }

    [Fact]
    public void Coverage_OfAnOutOfDateClient_IsNotSampled()
    {
        Engine.Run(() =>
        {
            using Server server = Engine.StartServer(c => c.Replace("\"min_version\": 1", "\"min_version\": 2"));
            Engine.Connect(server);
            // 1.5 real seconds of frames, long enough for a send to have happened had sampling
            // been on.
            DateTime end = DateTime.UtcNow.AddSeconds(1.5);
            Engine.RunUntil(() => DateTime.UtcNow > end);

            Assert.True(RenterixSender.s_sender.IsClientOutOfDate());
            Assert.Equal("", RenterixSampler.s_sampler.GetSendJson());
            Assert.DoesNotContain(server.Posts, p => p.StartsWith("/samples"));
        });
    }

    [Fact]
    public void BrandChoice_IsSubmittedAndShown()
    {
        Engine.Run(() =>
        {
            using Server server = Engine.StartServer();
            List<string> results = new List<string>();
            AdScene scene = new AdScene(server.Address);
            // Called before the plug-in is ready, the callback answers at once with "Too Early".
            RenterixManager.ShowDialog(results.Add);
            Assert.Equal(new[] { "Too Early" }, results);
            Engine.RunUntil(RenterixManager.IsReady);

            Assert.True(RenterixManager.CanShowDialog());
            RenterixManager.ShowDialog(results.Add);
            RenterixDialog dialog = (RenterixDialog)RenterixManager.s_popUp;
            Assert.True(dialog.gameObject.activeSelf);
            Assert.Equal("Which brand do you like best?", dialog.m_questionText.text);
            // The choice dialog shows two of its four image slots.
            Assert.Equal(new[] { true, true, false, false }, dialog.m_images.Select(i => i.enabled));
            Assert.Same(dialog.GetRandomChoiceImageData(0).imageSprite, dialog.m_images[0].sprite);
            // The campaign behind the first offered image, picked by SetBrandChoice(0) below.
            string chosen = dialog.GetRandomChoiceImageData(0).campaignGuid;

            RenterixManager.SetBrandChoice(0);
            Assert.Equal("Ok", results.Last());
            Assert.False(dialog.gameObject.activeSelf);
            Assert.Equal(chosen, RenterixManager.GetBrandChoiceCampaignGuid());
            // After the pick, the quad shows the chosen campaign's 2:1 image.
            Assert.Same(RenterixImageData.s_imageData.GetImageDataByCampaignAndAR(chosen, "2:1").texture, scene.m_quad.GetComponent<MeshRenderer>().material.mainTexture);
            Assert.Contains("\"picked\":0", PostTo(server, "/choice"));

            // Cycling clears the current brand choice, but the last one stays readable.
            RenterixManager.CycleTextures();
            Assert.Null(RenterixManager.GetBrandChoiceCampaignGuid());
            Assert.Equal(chosen, RenterixManager.GetBrandChoiceLastCampaignGuid());

            // A brand whose image failed to download is not offered: one brand left is too few
            Engine.RestartWithNoData();
            using Server missing = Engine.StartServer(c => c.Replace("\"num\": 3", "\"num\": 2").Replace("/a.png", "/missing.png"));
            Engine.Connect(missing);
            RenterixManager.ShowDialog(results.Add);
            Assert.Equal("No brands available", results.Last());
        });
    }

    [Fact]
    public void BrandDialog_Offline_CallsBackOnce()
    {
        Engine.Run(() =>
        {
            Engine.Connect(NoServer());
            List<string> results = new List<string>();
            RenterixManager.ShowDialog(results.Add);
            // Exactly one callback, with the offline message.
            Assert.Equal(new[] { "Renterix dialog only works when online" }, results);
        });
    }

    [Fact]
    public void BrandRecall_FollowsAChoiceAndChecksThePick()
    {
        Engine.Run(() =>
        {
            using Server server = Engine.StartServer(c => c.Replace("\"recall_probability\": 0.5", "\"recall_probability\": 1"));
            Engine.Connect(server);
            List<string> results = new List<string>();
            List<string> chosen = new List<string>();
            // Makes a choice, stores its campaign at the front of chosen so chosen[0] is always
            // the newest, opens the recall dialog, checks it shows four different images, and
            // returns the slot of the chosen brand's 2:1 image, or -1 if it is absent.
            int ShowRecallAfterAChoice()
            {
                RenterixManager.ShowDialog(results.Add);
                RenterixManager.SetBrandChoice(0);
                chosen.Insert(0, RenterixManager.GetBrandChoiceLastCampaignGuid());
                RenterixManager.ShowDialog(results.Add);
                RenterixDialog dialog = (RenterixDialog)RenterixManager.s_popUp;
                Assert.Equal("Which brand did you see?", dialog.m_questionText.text);
                Assert.Equal(4, dialog.m_images.Where(i => i.enabled).Select(i => i.sprite).Distinct().Count());
                Sprite correct = RenterixImageData.s_imageData.GetImageDataByCampaignAndAR(chosen[0], "2:1").imageSprite;
                return Array.FindIndex(dialog.m_images, i => i.sprite == correct);
            }

            int correctIndex = ShowRecallAfterAChoice();
            // (correctIndex + 1) % 4 is always another slot: for example, a correct slot of 3
            // gives 0.
            RenterixManager.SetBrandRecall((correctIndex + 1) % 4);
            Assert.Equal("Incorrect Chocie", results.Last());
            correctIndex = ShowRecallAfterAChoice();
            // Shows that the correct image was found among the four slots and not given as -1.
            Assert.InRange(correctIndex, 0, 3);
            RenterixManager.SetBrandRecall(correctIndex);
            Assert.Equal("Correct Choice", results.Last());

            // Two recalls were answered, so two posts are awaited; the body containing "early":3
            // is the one checked.
            Engine.RunUntil(() => server.Posts.Count(p => p.StartsWith("/recall ")) == 2);
            string recall = server.Posts.Single(p => p.StartsWith("/recall ") && p.Contains("\"early\":3"));
            Assert.Contains("\"picked\":" + correctIndex + ",\"correct\":" + correctIndex, recall);
            // The history lists the newest choice first, each followed by a comma.
            Assert.Contains("\"choiceHistory\":\"" + chosen[0] + "," + chosen[1] + ",\"", recall);

            // A recall needs three images of other brands that are in: with the chosen brand owning
            // two of the four, or one image missing, there is no recall to show
            Func<string, string>[] fewOthers =
            {
                c => c.Replace("\"num\": 3", "\"num\": 2").Replace("cmp-c\", \"guid\": \"recall", "cmp-a\", \"guid\": \"recall").Replace("cmp-d\", \"guid\": \"recall", "cmp-b\", \"guid\": \"recall"),
                c => c.Replace("/d.png", "/missing.png"),
            };
            // The first edit leaves two brands and moves the recall images of cmp-c and cmp-d to
            // cmp-a and cmp-b, so the chosen brand owns two of the four; the second makes d.png
            // fail. Each run starts with no data, so cached images cannot fill the gap.
            foreach (Func<string, string> edit in fewOthers)
            {
                Engine.RestartWithNoData();
                using Server other = Engine.StartServer(c => edit(c).Replace("\"recall_probability\": 0.5", "\"recall_probability\": 1"));
                Engine.Connect(other);
                RenterixManager.ShowDialog(results.Add);
                RenterixManager.SetBrandChoice(0);
                RenterixManager.ShowDialog(results.Add);
                Assert.Equal("No brands available", results.Last());
            }
        });
    }

    [Fact]
    public void DebugOverlay_OutlinesPlacementsBySize()
    {
        Engine.Run(() =>
        {
            using Server server = Engine.StartServer();
            AdScene scene = Engine.Connect(server);
            // A quad scaled 8 by 6, far larger than the scene's own placements.
            RenterixTexture big = AdScene.CreateQuad("big", Vector3.zero, new Vector3(8, 6, 1));
            scene.m_manager.m_debugSizeThreshold = true;
            // Five steps of 0.1 s give the overlay time to appear.
            Engine.RunFor(0.5f);

            // Below the size threshold the outline is red, above it green.
            Assert.Equal(Color.red, scene.m_quad.GetComponent<LineRenderer>().startColor);
            Assert.Equal(Color.green, big.GetComponent<LineRenderer>().endColor);
            Assert.StartsWith("Current: 36", big.GetDebugText());
            // Each side of the outline is level or upright: it goes round the corners
            foreach (RenterixTexture placement in new[] { scene.m_sprite, scene.m_quad })
            {
                LineRenderer line = placement.GetComponent<LineRenderer>();
                for (int i = 0; i < 4; i++)
                {
                    Vector3 from = line.GetPosition(i);
                    Vector3 to = line.GetPosition((i + 1) % 4);
                    // Exactly one coordinate must match, so each side is level or upright and
                    // never a diagonal or a point.
                    Assert.True((from.x == to.x) != (from.y == to.y), placement.gameObject.name + " side " + i);
                }
            }

            scene.m_manager.m_debugSizeThreshold = false;
            // Two steps later both the outline and the overlay component must be gone.
            Engine.RunFor(0.2f);
            Assert.Null(big.GetComponent<LineRenderer>());
            Assert.Null(big.GetComponent<RenterixDebugOverlay>());
        });
    }

    [Fact]
    public void JsonHelpers_FindNestedValuesAndMissingKeys()
    {
        string json = "{\"outer\":{\"count\":3,\"rate\":0.25,\"name\":\"ad\",\"inner\":{\"x\":1}},\"after\":2}";
        // The nested object comes back as its raw text, inner braces included.
        Assert.Equal("{\"count\":3,\"rate\":0.25,\"name\":\"ad\",\"inner\":{\"x\":1}}", RenterixManager.JsonFindJson("outer", json));
        Assert.Equal(3, RenterixManager.JsonFindInt("count", json));
        Assert.Equal(0.25f, RenterixManager.JsonFindFloat("rate", json));
        // JSON numbers keep their point whatever the player's locale writes
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma; parsing must still read 0.25. The culture
        // is restored in finally so later tests on this thread are unaffected.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            Assert.Equal(0.25f, RenterixManager.JsonFindFloat("rate", json));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal("ad", RenterixManager.JsonFindString("name", json));
        // Missing keys give null for JSON and strings, and 0 for numbers.
        Assert.Null(RenterixManager.JsonFindJson("missing", json));
        Assert.Equal(0, RenterixManager.JsonFindInt("missing", json));
        Assert.Equal(0, RenterixManager.JsonFindFloat("missing", json));
        Assert.Null(RenterixManager.JsonFindString("missing", json));
        // A plain field is quoted and ends with a comma; with true, the value is inserted raw,
        // without quotes or comma.
        Assert.Equal("\"key\":\"value\",", RenterixManager.GetJsonField("key", "value"));
        Assert.Equal("\"key\":{\"a\":1}", RenterixManager.GetJsonField("key", "{\"a\":1}", true));
    }
}
