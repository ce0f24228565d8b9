/*
 * Plays voice clips either positioned on a talking GameObject or as flat 2D sound, and fetches
 * each clip through ClipCache.Request. Each talker gets its own child AudioSource in Voices, and
 * one shared 2D source lives on the host object. A token on each source goes up on every new play
 * or stop, and a cache callback carrying an older token does nothing, so only the latest request
 * for a source plays. Tick must be called regularly to keep the 2D volume in step with the menu.
 * ClipCache calls IsInUse so it never evicts a clip that is sounding.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace ValheimRussianVoiceover
{
    /// <summary>
    /// Per-talker playback state: Token discards stale cache callbacks, and LastKey and LastAt
    /// suppress the same line when it is repeated within 0.05 s.
    /// </summary>
    internal sealed class SpeakerSource
    {
        internal AudioSource Source;
        internal int Token;
        internal string LastKey;
        internal float LastAt;
    }

    internal static class VoicePlayer
    {
        private static readonly Dictionary<GameObject, SpeakerSource> Voices = new Dictionary<GameObject, SpeakerSource>();
        private static readonly List<GameObject> Dead = new List<GameObject>();
        private static MonoBehaviour _host;
        private static AudioSource _source2D;
        private static int _token2D;
        private static float _volume2D;
        private static string _last2DKey;
        private static float _last2DAt;
        private static AudioMixerGroup _sfx, _gui;

        internal static void Initialize(MonoBehaviour host) { _host = host; }

        internal static void PlayAt(GameObject talker, string key, float cullDistance, Vector3 offset)
        {
            if (!VoiceSwitches.IsEnabled(key)) return;
            // Without a talker, the line falls back to the shared 2D source.
            if (talker == null) { Play2D(key, false); return; }
            PruneDead();
            SpeakerSource voice = GetOrCreate(talker);
            if (voice == null) return;
            // The same key from the same talker within 50 ms of real time is ignored; triggers at
            // 10.00 s and 10.03 s play once.
            if (voice.LastKey == key && Time.realtimeSinceStartup - voice.LastAt < 0.05f) return;
            voice.LastKey = key;
            voice.LastAt = Time.realtimeSinceStartup;
            Place(voice.Source.transform, talker.transform, offset);
            // Stopping the source now and raising the token cuts off the previous line at once,
            // even while the new clip is still loading.
            int token = ++voice.Token;
            voice.Source.Stop();
            ClipCache.Request(key, delegate(AudioClip clip) {
                // The callback can arrive after a newer PlayAt, after Stop, or after the source
                // was destroyed; in each case it is dropped. Spatial settings are applied here, so
                // the reverb uses the source position at the moment playback starts.
                if (voice.Token != token || voice.Source == null) return;
                ConfigureSpatial(voice.Source, cullDistance);
                voice.Source.clip = clip;
                voice.Source.volume = VoiceoverPlugin.Volume.Value;
                voice.Source.Play();
            });
        }

        internal static void Play2D(string key, bool fadeIn)
        {
            if (!VoiceSwitches.IsEnabled(key)) return;
            float now = Time.realtimeSinceStartup;
            // All 2D lines share a single 50 ms repeat window, whichever talker triggered them.
            if (_last2DKey == key && now - _last2DAt < 0.05f) return;
            _last2DKey = key; _last2DAt = now;
            AudioSource source = GetOrCreate2D();
            if (source == null) return;
            int token = ++_token2D;
            source.Stop();
            ClipCache.Request(key, delegate(AudioClip clip) {
                if (_token2D != token || source == null) return;
                source.spatialBlend = 0f;
                source.bypassReverbZones = true;
                source.reverbZoneMix = 0f;
                source.clip = clip;
                // Falls back to the SFX group when no GUI group can be found.
                source.outputAudioMixerGroup = GetMixerGroup("GUI") ?? GetMixerGroup("SFX");
                float target = VoiceoverPlugin.Volume.Value;
                float fade = fadeIn ? VoiceoverPlugin.DreamFadeIn.Value : 0f;
                // With a fade, the volume starts at zero and FadeIn raises it; without one, it
                // starts at the target.
                _volume2D = fade > 0f ? 0f : target;
                Apply2DVolume();
                source.Play();
                if (fade > 0f && _host != null) _host.StartCoroutine(FadeIn(source, target, fade, token));
            });
        }

        internal static void Stop(GameObject talker)
        {
            if (talker == null) return;
            SpeakerSource voice;
            // Raising the token also cancels a clip that is still loading for this talker.
            if (Voices.TryGetValue(talker, out voice)) { voice.Token++; if (voice.Source != null) voice.Source.Stop(); }
        }

        internal static void StopAll()
        {
            foreach (KeyValuePair<GameObject, SpeakerSource> pair in Voices) { pair.Value.Token++; if (pair.Value.Source != null) pair.Value.Source.Stop(); }
        }

        internal static void Stop2D() { _token2D++; if (_source2D != null) _source2D.Stop(); }

        internal static void Tick()
        {
            // The volume is reapplied on each tick while playing, so opening or closing the menu
            // changes the 2D volume in the middle of a line.
            if (_source2D != null && _source2D.isPlaying) Apply2DVolume();
        }

        internal static bool IsInUse(AudioClip clip)
        {
            if (clip == null) return false;
            if (_source2D != null && _source2D.isPlaying && _source2D.clip == clip) return true;
            foreach (KeyValuePair<GameObject, SpeakerSource> pair in Voices)
                if (pair.Value.Source != null && pair.Value.Source.isPlaying && pair.Value.Source.clip == clip) return true;
            return false;
        }

        /// <summary>
        /// Uses unscaled time, so the fade keeps running while the game's time scale is zero. It
        /// stops as soon as a newer 2D play or Stop2D changes the token. With duration 2 and target
        /// 0.8, the volume is 0.4 after 1 s, and the last step sets exactly 0.8.
        /// </summary>
        private static IEnumerator FadeIn(AudioSource source, float target, float duration, int token)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                if (source == null || _token2D != token) yield break;
                elapsed += Time.unscaledDeltaTime;
                _volume2D = Mathf.Lerp(0f, target, elapsed / duration);
                Apply2DVolume();
                yield return null;
            }
            if (source != null && _token2D == token) { _volume2D = target; Apply2DVolume(); }
        }

        private static void Apply2DVolume()
        {
            // While the menu is visible, the 2D voice plays at 0.178 of its volume, so 0.8 becomes
            // about 0.14.
            if (_source2D != null) _source2D.volume = _volume2D * (ReflectionGame.MenuVisible() ? 0.178f : 1f);
        }

        private static SpeakerSource GetOrCreate(GameObject talker)
        {
            SpeakerSource voice;
            // An entry whose AudioSource was destroyed is replaced by a new child whose token
            // starts again at 0.
            if (Voices.TryGetValue(talker, out voice) && voice.Source != null) return voice;
            GameObject child = new GameObject("RussianVoice_Speaker");
            child.transform.SetParent(talker.transform, false);
            child.transform.localPosition = Vector3.zero;
            AudioSource source = child.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = false; source.priority = 64;
            voice = new SpeakerSource(); voice.Source = source; voice.Token = 0;
            Voices[talker] = voice;
            return voice;
        }

        private static AudioSource GetOrCreate2D()
        {
            if (_source2D != null) return _source2D;
            if (_host == null) return null;
            _source2D = _host.gameObject.AddComponent<AudioSource>();
            _source2D.playOnAwake = false; _source2D.loop = false; _source2D.spatialBlend = 0f; _source2D.priority = 32;
            _source2D.bypassReverbZones = true; _source2D.reverbZoneMix = 0f;
            return _source2D;
        }

        private static void Place(Transform source, Transform talker, Vector3 offset)
        {
            // A non-zero offset is a world-space displacement from the talker. It is converted
            // into the talker's local space because the speaker object is a child of the talker.
            if (offset == Vector3.zero) { source.localPosition = Vector3.zero; return; }
            Vector3 world = talker.position + offset;
            source.localPosition = talker.InverseTransformPoint(world);
        }

        private static void ConfigureSpatial(AudioSource source, float cullDistance)
        {
            source.spatialBlend = 1f; source.dopplerLevel = 0f; source.rolloffMode = AudioRolloffMode.Logarithmic;
            // The audible range is at least 5: cullDistance 20 gives min 10 and max 20, and
            // cullDistance 3 gives min 2.5 and max 5.
            float max = Mathf.Max(5f, cullDistance); source.minDistance = Mathf.Max(1f, max * 0.5f); source.maxDistance = max;
            source.outputAudioMixerGroup = GetMixerGroup("SFX");
            ApplyReverb(source, max);
        }

        private static void ApplyReverb(AudioSource source, float max)
        {
            float amount = VoiceoverPlugin.Reverb.Value;
            if (amount <= 0f) { source.bypassReverbZones = true; source.reverbZoneMix = 0f; return; }
            Camera camera = ReflectionGame.MainCamera();
            float toCamera = camera != null ? Vector3.Distance(camera.transform.position, source.transform.position) : 0f;
            // Reverb grows with distance to the camera: outside reaches 1 at 64 units, and tail
            // scales with the range. With max 20 and the camera 32 away, outside is 0.5 and tail
            // is 0.3125, so the mix is 0.5 times the Reverb setting, capped at 1.1.
            float outside = Mathf.Clamp01(toCamera / 64f);
            float tail = max > 0f ? Mathf.Clamp01(max / 64f) * Mathf.Clamp01(toCamera / max) : 0f;
            source.bypassReverbZones = false;
            source.reverbZoneMix = Mathf.Clamp(Mathf.Max(outside, tail) * amount, 0f, 1.1f);
        }

        private static AudioMixerGroup GetMixerGroup(string name)
        {
            // Groups that are found are cached in _sfx and _gui. GUI first tries the game's own
            // GUI group, then a master mixer group with exactly that name, and finally falls back
            // to SFX without caching the result as _gui.
            if (name == "SFX" && _sfx != null) return _sfx;
            if (name == "GUI" && _gui != null) return _gui;
            if (name == "GUI") { _gui = ReflectionGame.GuiMixerGroup(); if (_gui != null) return _gui; }
            AudioMixer mixer = ReflectionGame.MasterMixer();
            if (mixer != null)
            {
                // FindMatchingGroups can return partial matches, so only a group whose name equals
                // the requested one is accepted.
                AudioMixerGroup[] groups = mixer.FindMatchingGroups(name);
                if (groups != null) for (int p = 0; p < groups.Length; p++)
                    if (groups[p] != null && groups[p].name == name) { if (name == "SFX") _sfx = groups[p]; else if (name == "GUI") _gui = groups[p]; return groups[p]; }
            }
            if (name == "SFX") { _sfx = ReflectionGame.FallbackSfxGroup(); return _sfx; }
            if (name == "GUI") return GetMixerGroup("SFX");
            return null;
        }

        private static void PruneDead()
        {
            Dead.Clear();
            foreach (KeyValuePair<GameObject, SpeakerSource> pair in Voices)
                if (pair.Key == null || pair.Value.Source == null) Dead.Add(pair.Key);
            for (int p = 0; p < Dead.Count; p++) Voices.Remove(Dead[p]);
        }
    }
}
