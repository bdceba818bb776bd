// Stand-in for the Unity engine: AudioClip and AudioSource (play state only; nothing is heard).
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public int samples { get; internal set; }
        internal int frequency = 44100;
        public bool LoadAudioData() => true;
    }

    /// <summary>Keeps clip, volume, pitch and loop; a playing clip runs on the unscaled clock and stops at its end unless it loops.</summary>
    public sealed class AudioSource : Behaviour
    {
        bool playing;
        double startedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        double Elapsed => (Time.now - startedAt) * Mathf.Abs(pitch);
        public bool isPlaying
        {
            get
            {
                if (!playing || clip == null) return false;
                if (!loop && Elapsed >= clip.length) playing = false;
                return playing;
            }
        }
        float time
        {
            get => clip == null || clip.length <= 0 ? 0f : (float)(loop ? Elapsed % clip.length : System.Math.Min(Elapsed, clip.length));
            set => startedAt = Time.now - value / Mathf.Max(0.0001f, Mathf.Abs(pitch));
        }
        public int timeSamples
        {
            get => clip == null ? 0 : (int)(time * clip.frequency);
            set { if (clip != null) time = (float)value / clip.frequency; }
        }

        public void Play() { playing = clip != null; startedAt = Time.now; }
        public void Stop() { playing = false; }
    }
}
