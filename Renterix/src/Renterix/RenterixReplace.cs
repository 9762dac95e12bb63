/*
 * Puts a downloaded ad texture on a UI image (through a subclass), a sprite or a quad mesh, and
 * measures how much of the screen it covers. Init registers each instance in a static list.
 * ApplyAllTextures walks that list and fetches each placement's current image from the downloader.
 * ApplyDownloadedTexture swaps the texture and schedules the first sample. From then on Update
 * calls UpdateSampling, which at jittered intervals projects the four corners, computes the
 * covered screen fraction and passes it to the sampler. Image handling, renderer hiding, debugging
 * and the ready hooks are empty virtual methods here, left for subclasses to fill.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace Renterix
{
    public class RenterixReplace : MonoBehaviour
    {
        /// <summary>
        /// Identifies the placement to the downloader and the sampler. Init strips spaces from it,
        /// and FindByKey returns the first registered match.
        /// </summary>
        public string m_placementKey = "";
		/// <summary>
		/// When set, Init hides the renderer through SetRendererEnabled, and ApplyDownloadedTexture
		/// shows it again.
		/// </summary>
		public bool m_hideUntilReady = false;

		public Camera m_camera;

		/// <summary>
		/// Chosen in Init: true only when m_originalImage is set. It decides which branch every
		/// corner and texture method takes.
		/// </summary>
		[HideInInspector]
		protected bool m_bImageMode = true;

		/// <summary>
		/// Set by ApplyDownloadedTexture; its guids tag each recorded sample.
		/// </summary>
		[HideInInspector]
		protected RenterixImageData.ImageData m_imageData = null;

		// original renderers

		[HideInInspector]
		protected GameObject m_originalImage;

        [HideInInspector]
        protected SpriteRenderer m_originalSprite;

		[HideInInspector]
		protected MeshFilter m_originalMesh;

		[HideInInspector]
		protected MeshRenderer m_originalMeshRenderer;

		[HideInInspector]
        protected Texture2D m_originalTexture;

		[HideInInspector]
		protected Camera m_lastCamera;

		/// <summary>
		/// MaxValue keeps UpdateSampling idle until a texture has been applied and
		/// ComputeNextSampleTime has run.
		/// </summary>
		[HideInInspector]
		protected DateTime m_nextSampleTime = DateTime.MaxValue;

		/// <summary>
		/// Start of the interval whose length is sent as the sample's duration.
		/// </summary>
		[HideInInspector]
        protected DateTime m_lastSampleTime = DateTime.UtcNow;

        /// <summary>
        /// Corner buffers reused by GetScreenVerts and GetWorldVerts and returned directly, so each
        /// call overwrites what earlier callers received.
        /// </summary>
        [HideInInspector]
        protected Vector3[] m_screenVerts = new Vector3[4];

        [HideInInspector]
        protected Vector3[] m_worldVerts = new Vector3[4];

		[HideInInspector]
		protected bool m_bImageApplied = false;

		[HideInInspector]
		protected Color m_borderColor = Color.white;


		[HideInInspector]
		protected RenterixDebugOverlay m_debugOverlay = null;

		/// <summary>
		/// Registry of live placements shared by all instances; the first Init creates it.
		/// </summary>
		static private List<RenterixReplace> s_placements;

        protected void Warn(string message)
        {
            Debug.Log("Soltavan: Warning -- " + message);
        }
        // Start
        void Start()
        {
            Init();
        }

        void OnDestroy()
        {
			// s_placements is created in the first Init, which may not have run yet.
			if (s_placements != null) {
				s_placements.Remove (this);
			}
        }

		public bool IsImageMode()
		{
			return m_bImageMode;
		}

		public Color GetBorderColor()
		{
			return m_borderColor;
		}

		/// <summary>
		/// Linear search; when keys repeat, the earliest registered placement wins.
		/// </summary>
		static public RenterixReplace FindByKey(string placementKey)
		{
			if (s_placements == null) {
				return null;
			}

			for (int i = 0; i < s_placements.Count; ++i) {
				if (s_placements [i].m_placementKey == placementKey) {
					return (s_placements [i]);
				}
			}
			return null;
		}

        /// <summary>
        /// Registers first, so a placement with no usable renderer stays in the list after the
        /// early return below. If the downloader already holds an image for the key, it is applied
        /// now; otherwise the placement waits for ApplyAllTextures.
        /// </summary>
        public virtual void Init()
        {
			// make sure flag markers list is created
			if (s_placements == null) {
				s_placements = new List<RenterixReplace> ();
			}

			// add this marker to the list
			s_placements.Add(this);

			// get pointers to renderers

			m_originalSprite = GetComponent<SpriteRenderer> ();
			m_originalMesh = GetComponent<MeshFilter> ();
			m_originalMeshRenderer = GetComponent<MeshRenderer> ();

			// m_originalImage is never assigned here, so image mode depends on a subclass setting
			// it before Init.
			if (m_originalImage == null && m_originalSprite == null && m_originalMesh == null ) {
                Warn("RenterixTexture Componenet is not applied to GameObject with either an Image, SpriteRenderer, or MeshRenderer Comonent");
                return;
            }

            if (m_originalImage != null) {
                if (m_originalSprite != null || m_originalMesh != null) {
                    Warn("RenterixTexture is applied to both an Image and a SpriteRender or MeshRenderer.  Only the image will be modified.");
                }
            }

			if (m_originalImage != null) {
				m_bImageMode = true;
			} else {
				m_bImageMode = false;
				// Only warns, and Init goes on with a mesh of any vertex count.
				if (m_originalMesh && m_originalMesh.mesh.vertices.Length != 4) {
					Warn ("RenterixTexture that is applied to a MeshFilter can only use MeshFilters that are Quads with exactly 4 vertices.");
				}
			}

            if (m_placementKey == "") {
                Warn("Placement Key required for Renterix Texture\nVisit https://www.adplacements.example to get a free key");
            }

            if (m_placementKey.Contains(" "))  {
                Warn("Removing extra spaces from Placement Key " + m_placementKey);
                m_placementKey = m_placementKey.Replace(" ", "");
            }

			if (m_hideUntilReady && !m_bImageApplied) {
				SetRendererEnabled (false);
			}

            if (RenterixDownloader.s_downloader != null) {
				m_imageData = RenterixDownloader.s_downloader.GetCurrentPlacementImageData(m_placementKey);

				if (m_imageData != null && m_imageData.texture != null) {
					ApplyDownloadedTexture (m_imageData);
				}
            }
        }

		void Update() {
            // RenterixSender.s_sender must already exist, or this throws every frame.
            if (RenterixSender.s_sender.IsClientOutOfDate() || RenterixManager.m_bPaused) {
                return;
            }

			UpdateSampling();
			UpdateDebug();
		}

		public virtual void StartDebugging()
		{
		}

		public virtual void StopDebugging()
		{
		}

		public virtual void UpdateDebugging(Color c)
		{
		}

		public virtual void SetDebugColor(Color c)
		{
		}

		/// <summary>
		/// Adds the overlay component once while the manager's debug flag is on; needs s_manager.
		/// </summary>
		void UpdateDebug()
		{
			// debug overlay
			if (RenterixManager.s_manager.m_debugSizeThreshold) {
				if (m_debugOverlay == null) {
					m_debugOverlay = gameObject.AddComponent<RenterixDebugOverlay> ();
				}
			} else {
				if (m_debugOverlay) {
					m_debugOverlay = null;
				}			
			}	
		}

		// pretty print debug text
		public string GetDebugText() {
			// Reports a configuration error when the mode's renderer or the key is missing.
			// Otherwise a placement covering a sixteenth of the screen reads Current: 6.25%,
			// followed by the seconds until the next sample once a texture is applied.
			if (
				(m_bImageMode && m_originalImage == null) || 
				(!m_bImageMode && m_originalSprite == null && m_originalMesh == null) ||
				(m_placementKey == "")
			) {
				return "Configuration Error";
			}

			string debugInfo = "Current: " + (ComputeSample() * 100.0f).ToString() + "%\n";
			if (m_bImageApplied) {
				debugInfo += "Next Sample: " + ((float)(m_nextSampleTime - DateTime.UtcNow).TotalMilliseconds/1000.0f).ToString() + "\n";
			} else {
				debugInfo += "Waiting on image: <size=24>";
			}
			return debugInfo;
		}

		/// <summary>
		/// Unless a subclass overrides this, image mode counts as hidden and ComputeSample returns
		/// 0 for it.
		/// </summary>
		public virtual bool IsImageActive()
		{
			return false;
		}

        public Vector3[] GetWorldVerts()
        {
			if (m_bImageMode) {
				Camera cam = GetCurrentCamera ();
				if (cam != null) {
					// Image corners are unprojected onto a plane 4 units beyond the near clip
					// plane, so they lie in front of the camera.
					float z = 4.0f + cam.nearClipPlane;

					GetScreenVerts ();
					for (int i = 0; i < 4; ++i) {
						m_worldVerts [i] = cam.ScreenToWorldPoint (new Vector3 (m_screenVerts[i].x, m_screenVerts[i].y, z));						
					}
				}
			} else if (m_originalSprite) {
				// Only the first four sprite vertices are used. A w of 1 lets the matrix apply the
				// transform's translation, and w is dropped when the result is stored as a
				// Vector3.
				Vector2[] verts = m_originalSprite.sprite.vertices;
				for (int i = 0; i < 4; ++i) {
					Vector4 tmp;
					tmp.x = verts[i].x;
					tmp.y = verts[i].y;
					tmp.z = 0;
					tmp.w = 1.0f;
					m_worldVerts[i] = transform.localToWorldMatrix * tmp;						
				}
			} else if (m_originalMesh) {
				Vector3[] verts = m_originalMesh.mesh.vertices;
				// we need to swap indices 2 and 3
				int[] vOrder = new int[]{0, 3, 1, 2};
				for (int i = 0; i < 4; ++i) {
					Vector4 tmp;
					int vi = vOrder [i];
					tmp.x = verts[vi].x;
					tmp.y = verts[vi].y;
					tmp.z = verts[vi].z;
					tmp.w = 1.0f;
					m_worldVerts[i] = transform.localToWorldMatrix * tmp;						
				}
			}
            return m_worldVerts;
        }

        /// <summary>
        /// Image mode starts from the RectTransform's world corners, while other modes project
        /// GetWorldVerts through the current camera. With no camera, the buffer comes back
        /// unchanged from its last use.
        /// </summary>
        public Vector3[] GetScreenVerts()
        {
			Camera cam = GetCurrentCamera ();

			if (cam == null) {
				return m_screenVerts;
			}

			if (m_bImageMode) {
				// get unclamped corners
				m_originalImage.GetComponent<RectTransform>().GetWorldCorners(m_screenVerts);

				// convert to screen space
				Canvas[] canvases = GetComponentsInParent<Canvas> ();
                if (canvases != null) {
					// The outermost canvas decides how corners map to the screen. A Screen Space
					// Overlay canvas, and a Screen Space Camera one with no camera, which is drawn
					// as an overlay, leave the world corners as they are, which already match pixel
					// positions.
					Canvas canvasLastInHierarchy = canvases [canvases.Length - 1];
					if (canvasLastInHierarchy.renderMode == RenderMode.WorldSpace) {
						for (int i = 0; i < 4; ++i) {
							m_screenVerts [i] = cam.WorldToScreenPoint (m_screenVerts [i]);
						}					
					} else if (canvasLastInHierarchy.renderMode == RenderMode.ScreenSpaceCamera && canvasLastInHierarchy.worldCamera != null) {
						for (int i = 0; i < 4; ++i) {
							m_screenVerts [i] = canvasLastInHierarchy.worldCamera.WorldToScreenPoint (m_screenVerts [i]);							
						}
					}
				}
				// GetWorldCorners yields bottom-left, top-left, top-right and bottom-right.
				// Swapping 1 and 2 makes corners 0 and 1 opposite, as the triangles in
				// ComputeSample need.
				Vector3 tmp = m_screenVerts [1];
				m_screenVerts [1] = m_screenVerts [2];
				m_screenVerts [2] = tmp;

			} else {
                GetWorldVerts();
				for (int i = 0; i < 4; ++i) {
					m_screenVerts [i] = cam.WorldToScreenPoint (m_worldVerts [i]);
				}
			}
            return m_screenVerts;
        }

		// grab first camera that is not a scene view camera
		private Camera GetCurrentCamera() {
			// Preference order: this placement's camera, the manager's camera, the first camera
			// that is not a scene view, and last the camera remembered from an earlier call.
			if (m_camera != null) {
				return m_camera;
			}

			if (RenterixManager.s_manager.m_camera != null) {
				return RenterixManager.s_manager.m_camera;	
			}

			Camera cam = null;
			if (Camera.allCamerasCount > 0) {
				foreach (Camera c in Camera.allCameras) {
					if (c.cameraType != CameraType.SceneView) {
						cam = c;
						break;
					}
				}
			}

			if (cam == null) {
				cam = m_lastCamera;
			} else {
				m_lastCamera = cam;
			}

			return cam;
		}

		// fraction of the screen covered by the placement [0, 1]
        public float ComputeSample()
        {
			// Needs a camera and an enabled renderer. The corners are then clamped to the screen,
			// and the areas of triangles (0,1,2) and (0,3,1) are summed and divided by the screen
			// area. A 480 by 270 rectangle fully on a 1920 by 1080 screen gives 129600 / 2073600 =
			// 0.0625.
			if (GetCurrentCamera() == null) {
				return 0;
			}

			if ((m_bImageMode && IsImageActive () == false)) {
				return 0;
			}

			if (!m_bImageMode) {
				if (m_originalSprite && m_originalSprite.enabled == false) {
					return 0;
				}

				if (m_originalMesh && m_originalMeshRenderer && m_originalMeshRenderer.enabled == false) {
					return 0;
				}
			}

			GetScreenVerts();

			// clamp rect corners inside screen rect

			Vector3 clampMin = Vector3.zero;
			Vector3 clampMax = new Vector3(Screen.width, Screen.height, 0);

            // For an axis-aligned rectangle, clamping leaves exactly its on-screen part, so
            // off-screen area is not counted.
            for (int i = 0; i < 4; ++i) {
				m_screenVerts[i].x = Mathf.Clamp(m_screenVerts[i].x, clampMin.x, clampMax.x);
				m_screenVerts[i].y = Mathf.Clamp(m_screenVerts[i].y, clampMin.y, clampMax.y);
            }

			float area = Screen.width * Screen.height;

			// triangle 1
            float a1 = 0.5f * Mathf.Abs(
                (m_screenVerts[0].x * (m_screenVerts[1].y - m_screenVerts[2].y)) +
                (m_screenVerts[1].x * (m_screenVerts[2].y - m_screenVerts[0].y)) +
                (m_screenVerts[2].x * (m_screenVerts[0].y - m_screenVerts[1].y))
			 );

			float a2 = 0.5f * Mathf.Abs(
				(m_screenVerts[0].x * (m_screenVerts[3].y - m_screenVerts[1].y)) +
				(m_screenVerts[3].x * (m_screenVerts[1].y - m_screenVerts[0].y)) +
				(m_screenVerts[1].x * (m_screenVerts[0].y - m_screenVerts[3].y))
			);

			float percentVisible = (a1 + a2) / area;
			// Caps the ratio at 1, since the two triangles can overlap and sum to more than the
			// screen.
			if (percentVisible > 1.0f) {
				percentVisible = 1.0f;
			}

            return percentVisible;
        }

		// compute next sample time
		public void ComputeNextSampleTime() {
			// The sample rate is in seconds, with up to 0.1 s of random jitter either way: a rate
			// of 1 gives a delay between 900 and 1100 ms.
			float delayInMs = 1000.0f * (RenterixSender.s_sender.GetSampleRate() + UnityEngine.Random.Range(-0.1f, 0.1f));
			m_nextSampleTime = DateTime.UtcNow + TimeSpan.FromMilliseconds(delayInMs);
			m_lastSampleTime = DateTime.UtcNow;
			if (!RenterixManager.s_manager.m_applyAds) {
				m_nextSampleTime = DateTime.MaxValue;
			}
		}

		public void UpdateSampling()
		{
			// check for next sample time
			if (DateTime.UtcNow < m_nextSampleTime) {
				return;
			}

			// Coverage of 0.1% or less is not recorded, but the next sample is scheduled either
			// way.
			float percentVisible = ComputeSample();
			if (percentVisible > 0.001f) {

				// Seconds since the last scheduling, roughly one sample period.
				float duration = (float)(DateTime.UtcNow - m_lastSampleTime).TotalMilliseconds/1000.0f;
				RenterixSampler.s_sampler.RecordSample(m_placementKey, m_imageData.guid, m_imageData.campaignGuid, percentVisible, duration);
			}

			ComputeNextSampleTime();
		}

		/// <summary>
		/// Called after a brand choice or a texture cycle. Asks the downloader for each registered
		/// key's current image and warns for keys that have none. Needs s_manager and the
		/// downloader.
		/// </summary>
		public static void ApplyAllTextures()
        {
			if (!RenterixManager.s_manager.m_applyAds) {
				return;
			}

			if (s_placements == null) {
				return;
			}

			for (int i = 0; i < s_placements.Count; ++i) {
				RenterixImageData.ImageData id = RenterixDownloader.s_downloader.GetCurrentPlacementImageData (s_placements[i].m_placementKey);
				if (id != null) {
					s_placements[i].ApplyDownloadedTexture (id);
				} else {
					RenterixManager.Warn ("No image data found for key " + s_placements [i].m_placementKey);
				}
			}
        }

		protected virtual void ApplyTextureToImage(RenterixImageData.ImageData id, Texture2D t)
		{			
		}

        /// <summary>
        /// Stores the image, marks it applied, swaps the texture for the current mode, starts the
        /// sampling schedule, shows a hidden renderer and calls OnReady, in that order.
        /// </summary>
        public void ApplyDownloadedTexture(RenterixImageData.ImageData id)
		{
			if (!RenterixManager.s_manager.m_applyAds) {
				return;
			}

			m_imageData = id;
			Texture2D t = id.texture;
			m_borderColor = id.borderColor;

            m_bImageApplied = true;

            if (m_bImageMode) {
				ApplyTextureToImage (id, t);
			} else if (m_originalSprite) {
                // Read from the current sprite, so after an earlier swap this is the previously
                // downloaded texture, not the first one.
                m_originalTexture = m_originalSprite.sprite.texture;

				// new pixels per unit
				float ppu = m_originalSprite.sprite.pixelsPerUnit;

				// take difference in pixel size into account
				ppu *= t.width / (float)m_originalTexture.width;

				// ensure we have used this ppu sprite before
				RenterixImageData.PPUSprite ppus = RenterixImageData.s_imageData.GetOrCreatePPUSprite (ppu, id);

				// generate sprite if it needs to be created
				if (ppus.sprite == null) {
					// Scaling pixels per unit by the width ratio keeps the world size: a 256-wide
					// texture at 100 ppu replaced by a 512-wide one gets 200 ppu. Sprites are
					// cached per ppu and image, so each pair is created once.
					ppus.sprite = Sprite.Create(
						t, 
						new Rect(0, 0, t.width, t.height), 
						new Vector2(.5f, .5f), 
						ppu);
				}
				m_originalSprite.sprite = ppus.sprite;
            } else if (m_originalMeshRenderer) {
                // Renderer.material gives this renderer its own material instance, so other
                // objects that share the original material keep their texture.
                m_originalMeshRenderer.material.mainTexture = t;
            }
            // The first call after an image arrives starts sampling, because m_nextSampleTime was
            // MaxValue until now.
            ComputeNextSampleTime();

			if (m_hideUntilReady) {
				SetRendererEnabled (true);
			}

			OnReady ();
        }
			
		// show renderer once we get a valid texture
		protected virtual void SetRendererEnabled(bool bEnabled)
		{
		}

		protected virtual void OnFail()
		{
		}

		protected virtual void OnReady()
		{
		}


	}
}
