// The start: Unity, which builds a game's scene and calls its components, is not on these
// machines, so this example does the engine's part with the stand-in in stubs/UnityEngine. It
// builds the scene a game's Unity scene would hold, runs frames in real time until the ad plug-in
// is ready, prints each placement's image, then moves a placement with the task library.
// Usage: AdScene SERVER_URL
using System;
using System.Threading;
using System.Threading.Tasks;
using Renterix;
using UnityEngine;
using UnityEngine.UI;

public class AdScene
{
    public RenterixManager m_manager;
    public RenterixTexture m_sprite;
    public RenterixTexture m_quad;
    public RenterixTexture m_image;

    // A camera, a RenterixManager with its dialog prefab, and three placements: a sprite and a
    // quad in the world and an Image on a canvas.
    public AdScene(string serverUrl)
    {
        GameObject camera = new GameObject("Main Camera", typeof(Camera));
        camera.transform.position = new Vector3(0, 0, -10);

        // Inactive until its inspector fields are set, since Awake reads the game key
        GameObject managerObject = new GameObject("RenterixManager");
        managerObject.SetActive(false);
        m_manager = managerObject.AddComponent<RenterixManager>();
        m_manager.m_gameKey = "example-game";
        m_manager.m_serverUrl = serverUrl;
        m_manager.m_camera = camera.GetComponent<Camera>();
        m_manager.m_dialogPrefab = CreateDialogPrefab();
        managerObject.SetActive(true);

        m_sprite = CreateSprite("banner", new Vector3(-3, 2, 0));
        m_quad = CreateQuad("poster", new Vector3(3, -2, 0), new Vector3(2, 1, 1));
        GameObject canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        m_image = CreateImage("banner", canvas.transform, new Vector3(400, 500, 0), new Vector2(400, 100));
    }

    // The dialog prefab stays inactive; RenterixManager shows a copy of it.
    static RenterixDialog CreateDialogPrefab()
    {
        GameObject go = new GameObject("RenterixDialog", typeof(RectTransform));
        go.SetActive(false);
        RenterixDialog dialog = go.AddComponent<RenterixDialog>();
        dialog.m_questionText = CreateChild("Question", go.transform).AddComponent<Text>();
        for (int i = 0; i < dialog.m_images.Length; i++)
        {
            dialog.m_images[i] = CreateChild("Brand " + i, go.transform).AddComponent<Image>();
        }
        return dialog;
    }

    static GameObject CreateChild(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent);
        return go;
    }

    // A sprite of a 32x8 texture at 100 pixels per unit.
    public static RenterixTexture CreateSprite(string placementKey, Vector3 position)
    {
        GameObject go = new GameObject("Sprite " + placementKey);
        go.transform.position = position;
        go.AddComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(32, 8), new Rect(0, 0, 32, 8), new Vector2(0.5f, 0.5f), 100);
        return AddPlacement(go, placementKey);
    }

    // A unit quad mesh, its vertices in the order of Unity's built-in Quad, scaled.
    public static RenterixTexture CreateQuad(string placementKey, Vector3 position, Vector3 scale)
    {
        GameObject go = new GameObject("Quad " + placementKey);
        go.transform.position = position;
        go.transform.localScale = scale;
        Mesh mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
        go.AddComponent<MeshFilter>().mesh = mesh;
        go.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
        return AddPlacement(go, placementKey);
    }

    // An Image of the given size in pixels, centred on position, on a screen space canvas.
    public static RenterixTexture CreateImage(string placementKey, Transform canvas, Vector3 position, Vector2 size)
    {
        GameObject go = CreateChild("Image " + placementKey, canvas);
        go.transform.localPosition = position;
        ((RectTransform)go.transform).sizeDelta = size;
        go.AddComponent<Image>();
        return AddPlacement(go, placementKey);
    }

    static RenterixTexture AddPlacement(GameObject go, string placementKey)
    {
        RenterixTexture placement = go.AddComponent<RenterixTexture>();
        placement.m_placementKey = placementKey;
        return placement;
    }

    static void RunFramesUntil(Func<bool> done)
    {
        DateTime limit = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < limit)
        {
            EngineLoop.Step(1 / 60f);
            Thread.Sleep(16);
        }
    }

    static string Describe(Texture texture)
    {
        return texture == null ? "no image" : texture.width + "x" + texture.height + " image";
    }

    static void Main(string[] args)
    {
        EngineLoop.Start();
        AdScene scene = new AdScene(args.Length > 0 ? args[0] : "");
        RenterixManager.SetOnReadyCallback(status => Console.WriteLine("Ready: " + status));
        RunFramesUntil(RenterixManager.IsReady);

        Console.WriteLine("IsSuccess: " + RenterixManager.IsSuccess());
        Console.WriteLine("Message from server: " + RenterixManager.GetMessageFromServer());
        Texture[] shown = { scene.m_sprite.GetComponent<SpriteRenderer>().sprite.texture, scene.m_quad.GetComponent<MeshRenderer>().material.mainTexture, scene.m_image.GetComponent<Image>().sprite?.texture };
        RenterixTexture[] placements = { scene.m_sprite, scene.m_quad, scene.m_image };
        for (int i = 0; i < placements.Length; i++)
        {
            RenterixImageData.ImageData id = RenterixDownloader.s_downloader?.GetCurrentPlacementImageData(placements[i].m_placementKey);
            Console.WriteLine(placements[i].gameObject.name + " shows " + Describe(shown[i]) + (id == null ? "" : " of campaign " + id.campaignGuid + " (" + id.guid + ")"));
        }

        // The task library on the same scene: a tween observed until it ends
        Task move = scene.m_sprite.MoveTo(new Vector3(0, 2, 0), 3f).Observe("Move the banner sprite");
        RunFramesUntil(() => move.IsCompleted);
        Console.WriteLine("Banner sprite now at " + scene.m_sprite.transform.position);
        EngineLoop.Quit();
    }
}
