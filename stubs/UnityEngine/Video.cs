// Stand-in for Unity's VideoPlayer (UnityEngine.Video, not the real one): nothing is shown; a clip
// whose file exists reaches its end on the next frame, a missing one never plays.
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoRenderMode { RenderTexture }

    public enum VideoAudioOutputMode { AudioSource }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler loopPointReached;

        public string url;
        public bool playOnAwake = true;
        public VideoRenderMode renderMode;
        public RenderTexture targetTexture;
        public VideoAudioOutputMode audioOutputMode;
        public ushort controlledAudioTrackCount;

        private int playFrame;

        public bool isPlaying { get; private set; }

        /// <summary>
        /// Both are empty here: no audio is routed, unlike Unity, which sends the track to the
        /// given source.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }

        public void Play()
        {
            string path = url.StartsWith("file://") ? url.Substring("file://".Length) : url;
            if (!File.Exists(path))
            {
                Debug.LogError("VideoPlayer: cannot read " + url);
                return;
            }
            isPlaying = true;
            playFrame = Time.frameCount;
        }

        public void Stop() => isPlaying = false;

        private void Update()
        {
            if (!isPlaying || Time.frameCount <= playFrame) return;
            isPlaying = false;
            loopPointReached?.Invoke(this);
        }
    }
}
