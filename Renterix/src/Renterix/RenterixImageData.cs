using System.Collections.Generic;
using UnityEngine;


namespace Renterix
{
    //Class that acts as MonoBehavior to store downloaded ad replacement content
    //Provides access to downloaded images
    public class RenterixImageData : MonoBehaviour
    {
        //Stores information regarding a void (one replacement image per void, one void per placement and texture type, and several voids per campaign)
        public class ImageData
        {
            public string guid;             //Void guid
            public string campaignGuid;     //Void campaign guid
            public Texture2D texture;       //Replacement image
            public Sprite imageSprite;      //Sprite for a UI Image
            public Color borderColor;       //(Brand choice only)
            public string aspectRatio;
            public List<PPUSprite> ppuSprites;  //For each dynamic pixels per unit

            public ImageData()
            {
                guid = "";
                campaignGuid = "";
                texture = null;
                imageSprite = null;
                borderColor = Color.white;
                ppuSprites = new List<PPUSprite>();
            }
        }

        public class PPUSprite
        {
            public Sprite sprite = null;
            public float ppu = 1.0f;

            public PPUSprite()
            {
                ppu = 1.0f;
                sprite = null;
            }
        }

        //Keeps a list of ImageData indexed by replacement image guid (void guid)
        List<ImageData> m_images = null;
        /// <summary>
        /// Set in Start; callers use it before that point only at the risk of a null reference.
        /// A duplicate manager's helper leaves a live one in place.
        /// </summary>
        public static RenterixImageData s_imageData = null;

        // Use this for initialization
        public void Start()
        {
            if (s_imageData == null)
            {
                s_imageData = this;
            }
        }

        //Creates a ImageData (if it doesn't already exist)
        //Sets the image data texture and return it
        public ImageData SetTexture(string guid,string campaignGuid, string color,string aspectRatio,Texture2D tex)
        {
            // An existing entry keeps its original campaign guid; only texture, aspect ratio and
            // color are replaced.
            ImageData id = GetOrCreateImageData(guid,campaignGuid);
            
            id.texture = tex;
            id.aspectRatio = aspectRatio;

            //For brand choice
            string[] splitColor = color.Split(new char[] { ',' });
            // Only a three-part "r,g,b" color with values 0 to 255 is applied, for example
            // "255,128,0" gives (1, 0.5, 0). Other shapes keep the previous color, and a
            // non-integer part makes int.Parse throw.
            if (splitColor.Length == 3)
            {
                float r = int.Parse(splitColor[0]);
                float g = int.Parse(splitColor[1]);
                float b = int.Parse(splitColor[2]);
                id.borderColor = new Color(r / 255.0f, g / 255.0f, b / 255.0f);
            }
            
            return id;
        }

        //Return a reference to the texture or null if it doesn't exist
        public Texture2D GetTexture(string guid)
        {
            ImageData id = GetImageData(guid);

            if (id != null)
            {
                return id.texture;
            }
            return null;
        }

        //Return the image data based on campaign guid and aspect ratio
        public ImageData GetImageDataByCampaignAndAR(string campaignGuid,string aspectRatio)
        {
            if (m_images== null)
            {
                return null;
            }
            for (int i = 0; i < m_images.Count; i++)
            {
                // The first match in insertion order wins if a campaign has several images with
                // the same aspect ratio.
                if (m_images[i].campaignGuid == campaignGuid && m_images[i].aspectRatio == aspectRatio)
                {
                    return m_images[i];
                }
            }
            return null;
        }

        //Return a existing ImageData or null if it doesn't exist
        public ImageData GetImageData(string guid)
        {
            if (m_images == null)
            {
                return null;
            }
            // This is a linear search, so lookup time grows with the number of stored images.
            for (int i = 0; i < m_images.Count; i++)
            {
                if (m_images[i].guid == guid)
                {
                    return m_images[i];
                }
            }

            return null;
        }

        //Get or create an ImageData
        public ImageData GetOrCreateImageData(string guid,string campaignGuid)
        {
            //Create array if it doesn't already exist
            if (m_images == null)
            {
                m_images = new List<ImageData>();
            }
            //First see if it already exists
            for (int i = 0; i < m_images.Count; i++)
            {
                // guid is the key, so each guid gets at most one ImageData.
                if (m_images[i].guid == guid)
                {
                    return m_images[i];
                }
            }

            //Create a new ImageData and add it to the list
            ImageData id = new ImageData();
            m_images.Add(id);

            //Assign the guid
            id.guid = guid;
            id.campaignGuid = campaignGuid;

            //Return the new image data
            return id;
        }

        public PPUSprite GetOrCreatePPUSprite(float ppu,ImageData id)
        {
            //First see if it already exists
            for (int i = 0; i < id.ppuSprites.Count; i++)
            {
                // Matching uses exact float equality, so two ppu values that differ only by
                // rounding create separate sprites.
                if (id.ppuSprites[i].ppu == ppu)
                {
                    return id.ppuSprites[i];
                }
            }

            //Create a new PPUSprite and add it to the list
            PPUSprite sprite = new PPUSprite();
            sprite.ppu = ppu;
            id.ppuSprites.Add(sprite);

            //Return the new sprite
            return sprite;
        }
    }
}
