// Stand-in for UnityEngine (the engine, which cannot be had here): audio clips and sources. The
// speaker is the console: each sound played or stopped writes one "[sound] " line.
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, MPEG, WAV }

    public class AudioClip : Object
    {
        // Stand-in only: clips come from the audio loader.
        internal AudioClip(string name, float length) => (this.name, this.length) = (name, length);

        // Seconds.
        public float length { get; }
    }

    public class AudioSource : Behaviour
    {
        private bool playing;
        private double startedAt;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        // From Play until Stop, or until the clip has run out when not looping.
        public bool isPlaying => playing && clip != null && (loop || FrameLoop.Clock < startedAt + clip.length);

        public void Play()
        {
            if (clip == null) return;
            (playing, startedAt) = (true, FrameLoop.Clock);
            Console.Out.WriteLine("[sound] " + clip.name + (loop ? " (loop)" : string.Empty) + " at " + transform.position.ToString("F1"));
        }

        public void Stop()
        {
            if (isPlaying) Console.Out.WriteLine("[sound] " + clip.name + " stopped");
            playing = false;
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip != null) Console.Out.WriteLine("[sound] " + clip.name + " at " + position.ToString("F1"));
        }
    }
}
