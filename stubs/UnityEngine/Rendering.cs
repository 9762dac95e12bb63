// Stand-in for the Unity engine: cameras, renderers, textures, sprites and UI components as data
// that the project's scripts read and set. Nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum CameraType
    {
        Game,
        SceneView
    }

    // An orthographic camera looking along +z; its rotation is not taken into account.
    public class Camera : Behaviour
    {
        public float nearClipPlane = 0.3f;
        public float orthographicSize = 5;
        public CameraType cameraType = CameraType.Game;

        public static Camera[] allCameras
        {
            get { return EngineLoop.s_objects.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components.OfType<Camera>()).Where(c => c.enabled).ToArray(); }
        }

        public static int allCamerasCount
        {
            get { return allCameras.Length; }
        }

        float HalfWidth
        {
            get { return orthographicSize * Screen.width / Screen.height; }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            return new Vector3((d.x / HalfWidth + 1) * 0.5f * Screen.width, (d.y / orthographicSize + 1) * 0.5f * Screen.height, d.z);
        }

        // z is the distance in front of the camera.
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 d = new Vector3((position.x / Screen.width * 2 - 1) * HalfWidth, (position.y / Screen.height * 2 - 1) * orthographicSize, position.z);
            return transform.position + d;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }
    }

    public class SpriteRenderer : Renderer
    {
        [field: SerializeField] public Sprite sprite { get; set; }
    }

    public class Mesh : Object
    {
        /// <summary>
        /// The stored array itself is returned, unlike Unity, which returns a copy on each read.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
    }

    public class MeshFilter : Component
    {
        [field: SerializeField] public Mesh mesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        [field: SerializeField] public Material material { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];

        [field: SerializeField] public Material material { get; set; }
        [field: SerializeField] public float widthMultiplier { get; set; } = 1;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get { return m_positions.Length; }
            set { Array.Resize(ref m_positions, value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return m_positions[index];
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name)
        {
            // Any name gives a new Shader here, unlike Unity, which returns null for a shader it
            // can't find.
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    // Keeps the bytes it was loaded from; its size comes from their PNG header.
    public class Texture2D : Texture
    {
        byte[] m_png;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG is accepted and its pixels are never decoded, unlike Unity, which also
            // loads JPG.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature))
            {
                return false;
            }
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            m_png = data;
            return true;
        }

        public byte[] EncodeToPNG()
        {
            // The loaded bytes are handed back as they are, or null if nothing was loaded, whereas
            // Unity encodes the texture's pixels.
            return m_png;
        }
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            // The extrude and meshType arguments are ignored, so the sprite always covers its full
            // rect.
            return Create(texture, rect, pivot, pixelsPerUnit);
        }

        // The corners in local units around the pivot, in the order the placements read them
        // (0 and 1 opposite): bottom left, top right, top left, bottom right.
        public Vector2[] vertices
        {
            get
            {
                float w = rect.width / pixelsPerUnit;
                float h = rect.height / pixelsPerUnit;
                float x0 = -pivot.x * w;
                float y0 = -pivot.y * h;
                return new[] { new Vector2(x0, y0), new Vector2(x0 + w, y0 + h), new Vector2(x0, y0 + h), new Vector2(x0 + w, y0) };
            }
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1;
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        [field: SerializeField] public Sprite sprite { get; set; }
    }

    public class Text : Behaviour
    {
        [field: SerializeField] public string text { get; set; } = "";
    }
}
