using UnityEngine;
using UnityEngine.UI;

namespace Renterix
{
    //The component a game puts on a placement: an Image, a SpriteRenderer or a quad MeshFilter
    //Fills the image mode hooks of RenterixReplace and hides the renderer until its image is applied
    public class RenterixTexture : RenterixReplace
    {
        public override void Init()
        {
            //An Image on this GameObject turns on image mode
            if (GetComponent<Image>() != null)
            {
                m_originalImage = gameObject;
            }
            base.Init();
        }

        public override bool IsImageActive()
        {
            return m_originalImage.GetComponent<Image>().enabled && m_originalImage.activeInHierarchy;
        }

        protected override void ApplyTextureToImage(RenterixImageData.ImageData id, Texture2D t)
        {
            //The sprite is made once per image and kept on its ImageData
            if (id.imageSprite == null)
            {
                id.imageSprite = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            }
            m_originalImage.GetComponent<Image>().sprite = id.imageSprite;
        }

        protected override void SetRendererEnabled(bool bEnabled)
        {
            if (m_originalImage != null)
            {
                m_originalImage.GetComponent<Image>().enabled = bEnabled;
            }
            else if (m_originalSprite != null)
            {
                m_originalSprite.enabled = bEnabled;
            }
            else if (m_originalMeshRenderer != null)
            {
                m_originalMeshRenderer.enabled = bEnabled;
            }
        }
    }
}
