// Stand-in for UnityEngine's audio and camera types. There is no sound device: a source that is
// played keeps playing until it is stopped.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        OGGVORBIS = 14
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public sealed class AudioClip : Object
    {
        public bool UnloadAudioData() { return true; }
    }

    public sealed class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool bypassReverbZones { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = clip != null; }

        public void Stop() { isPlaying = false; }
    }

    public sealed class Camera : Component
    {
        /// <summary>The first live camera stands in for the one tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                Camera[] cameras = FindObjectsOfType<Camera>();
                return cameras.Length > 0 ? cameras[0] : null;
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
    }

    public sealed class AudioMixer : Object
    {
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();

        /// <summary>Stands in for a mixer asset made in the editor, with one group per name.</summary>
        public AudioMixer(string name, params string[] groupNames)
        {
            this.name = name;
            foreach (string groupName in groupNames)
            {
                AudioMixerGroup group = new AudioMixerGroup();
                group.name = groupName;
                _groups.Add(group);
            }
        }

        /// <summary>Groups whose name contains subPath, ignoring case.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            return _groups.FindAll(delegate(AudioMixerGroup g) { return g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0; }).ToArray();
        }
    }
}
