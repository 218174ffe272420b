// Stand-in for Unity's images, canvas, camera and sound (not the real engine): nothing is drawn
// or heard; each keeps the state that LethalGrace sets and reads.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected internal set; }
        public int height { get; protected internal set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }

        public void Release() { }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG's header; the pixels are never drawn.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }

        /// <summary>
        /// Keeps only the rect; the texture and pivot are dropped, while Unity's sprite keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { rect = rect };
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
        public int sortingOrder;
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();

        // A perspective projection: (0,0) bottom left, (1,1) top right, z the depth in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tanHalf = MathF.Tan(fieldOfView * MathF.PI / 360f);
            float aspect = Screen.width / (float)Screen.height;
            return new Vector3(0.5f + local.x / (local.z * tanHalf * aspect) / 2f,
                0.5f + local.y / (local.z * tanHalf) / 2f, local.z);
        }
    }

    public class AudioClip : Object { }

    public enum AudioType { MPEG }

    public enum AudioRolloffMode { Linear }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float volume = 1f;
        public float pitch = 1f;
        public float spatialBlend;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;

        public bool isPlaying { get; private set; }

        /// <summary>
        /// This only sets the flag: no sound plays, and playOnAwake is never acted on, unlike
        /// Unity.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    // A local file is read at once.
    public class WWW : IDisposable
    {
        private readonly string url;

        public WWW(string url) { this.url = url; }

        public bool isDone => true;

        /// <summary>
        /// Returns an empty clip named after the file; the file is never read, unlike Unity's WWW,
        /// which loads the audio.
        /// </summary>
        public AudioClip GetAudioClip(bool threeD, bool stream, AudioType audioType) =>
            new AudioClip { name = Path.GetFileNameWithoutExtension(url) };

        public void Dispose() { }
    }
}
