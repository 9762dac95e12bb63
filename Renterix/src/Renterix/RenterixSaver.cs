using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Renterix
{
    //Texture cache: keeps the downloaded images on disk, one PNG per image guid, so the next run loads them from there
    public class RenterixSaver
    {
        //Guids asked for or cached during this run (the other cached images are purged)
        HashSet<string> m_usedGuids = new HashSet<string>();

        string GetFolder()
        {
            string folder = Path.Combine(Application.persistentDataPath, "RenterixCache");
            Directory.CreateDirectory(folder);
            return folder;
        }

        string GetPath(string guid)
        {
            return Path.Combine(GetFolder(), guid + ".png");
        }

        //A file url when the image is cached, else null
        public string GetTextureCacheURL(string guid)
        {
            m_usedGuids.Add(guid);
            string path = GetPath(guid);
            if (!File.Exists(path))
            {
                return null;
            }
            return new System.Uri(path).AbsoluteUri;
        }

        public void CacheTexture(string guid, Texture2D texture)
        {
            m_usedGuids.Add(guid);
            File.WriteAllBytes(GetPath(guid), texture.EncodeToPNG());
        }

        //Deletes the cached images that this run neither asked for nor cached
        public void PurgeOldImages()
        {
            foreach (string path in Directory.GetFiles(GetFolder(), "*.png"))
            {
                if (!m_usedGuids.Contains(Path.GetFileNameWithoutExtension(path)))
                {
                    File.Delete(path);
                }
            }
        }
    }
}
