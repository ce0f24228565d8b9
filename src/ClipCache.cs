/*
 * Loads OGG voice clips from disk by key, keeps them in a size-limited least-recently-used cache,
 * and hands each clip to callers through callbacks. Request answers at once from Loaded, adds the
 * callback to the InFlight queue when a load for that key is already running, or else starts
 * LoadRoutine on the host MonoBehaviour. The coroutine stores the clip, trims the cache and then
 * runs the queued callbacks. Initialize must run first, because without a host no load starts.
 * Trim asks VoicePlayer.IsInUse before evicting, so a clip that is playing is not destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx;

namespace ValheimRussianVoiceover
{
    /// <summary>
    /// Holds one cached clip with the web request that produced it. Evict disposes the request
    /// together with the clip, and LastUsed sets the eviction order.
    /// </summary>
    internal sealed class CacheEntry
    {
        internal AudioClip Clip;
        internal UnityWebRequest Request;
        internal float LastUsed;
    }

    internal static class ClipCache
    {
        private static readonly Dictionary<string, CacheEntry> Loaded = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<Action<AudioClip>>> InFlight = new Dictionary<string, List<Action<AudioClip>>>(StringComparer.OrdinalIgnoreCase);
        private static MonoBehaviour _host;
        private static int _capacity;

        internal static void Initialize(MonoBehaviour host, int capacity)
        {
            _host = host;
            // A capacity below 8 is raised to 8, so Initialize(host, 3) gives a cache of eight
            // clips.
            _capacity = Mathf.Max(8, capacity);
        }

        internal static void Request(string key, Action<AudioClip> ready)
        {
            if (String.IsNullOrEmpty(key) || ready == null) return;
            CacheEntry entry;
            // An entry whose clip Unity has destroyed compares as null and falls through to a
            // fresh load.
            if (Loaded.TryGetValue(key, out entry) && entry.Clip != null)
            {
                entry.LastUsed = Time.realtimeSinceStartup;
                ready(entry.Clip);
                return;
            }
            List<Action<AudioClip>> queue;
            if (InFlight.TryGetValue(key, out queue)) { queue.Add(ready); return; }
            string path = VoiceBank.GetPath(key);
            if (path == null) { VoiceoverPlugin.Log.LogWarning("No OGG file for key '" + key + "'."); return; }
            if (_host == null) return;
            // The queue is created before the coroutine starts, so a Request for the same key that
            // arrives during the load joins this queue instead of starting a second load.
            InFlight[key] = new List<Action<AudioClip>>(); InFlight[key].Add(ready);
            _host.StartCoroutine(LoadRoutine(key, path));
        }

        internal static void Preload(IEnumerable<string> keys)
        {
            int count = 0;
            // The empty callback only warms the cache; the clip stays until Trim evicts it.
            foreach (string item in keys) { string key = item; Request(key, delegate(AudioClip clip) {}); count++; }
            if (count > 0) VoiceoverPlugin.Log.LogInfo("Preloading " + count + " voice clips.");
        }

        private static IEnumerator LoadRoutine(string key, string path)
        {
            UnityWebRequest request = null; UnityWebRequestAsyncOperation operation = null; AudioClip clip = null;
            try
            {
                request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
                DownloadHandlerAudioClip handler = request.downloadHandler as DownloadHandlerAudioClip;
                // Streaming avoids freezing while a whole clip decompresses in one frame.
                if (handler != null) handler.streamAudio = true;
                operation = request.SendWebRequest();
            }
            catch (Exception exception) { VoiceoverPlugin.Log.LogWarning("Could not start loading '" + key + "': " + exception.Message); }
            // When the request could not be created, operation stays null and the routine goes
            // straight to cleanup with clip null, so the queued callbacks are dropped.
            if (operation != null)
            {
                yield return operation;
                try
                {
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        clip = DownloadHandlerAudioClip.GetContent(request);
                        if (clip != null) clip.name = key;
                    }
                    else VoiceoverPlugin.Log.LogWarning("Could not load '" + key + "': " + request.error);
                }
                catch (Exception exception) { VoiceoverPlugin.Log.LogWarning("Could not finish loading '" + key + "': " + exception.Message); }
            }
            CacheEntry cached;
            // A load started again after Clear can finish after the earlier one; the clip already
            // cached stays and the later one is released.
            if (clip != null && Loaded.TryGetValue(key, out cached) && cached.Clip != null) { UnityEngine.Object.Destroy(clip); request.Dispose(); clip = cached.Clip; }
            else if (clip != null)
            {
                CacheEntry entry = new CacheEntry(); entry.Clip = clip; entry.Request = request; entry.LastUsed = Time.realtimeSinceStartup;
                Loaded[key] = entry; Trim();
            }
            else if (request != null) request.Dispose();
            List<Action<AudioClip>> ready;
            // Callbacks run only when a clip was obtained. On failure the queue is removed without
            // calling them, so a later Request retries the load. Each callback is guarded, so one
            // that throws does not stop the rest.
            if (InFlight.TryGetValue(key, out ready))
            {
                InFlight.Remove(key);
                if (clip != null) for (int p = 0; p < ready.Count; p++) try { ready[p](clip); } catch (Exception exception) { VoiceoverPlugin.Log.LogError("Voice callback for '" + key + "' failed: " + exception); }
            }
        }

        private static void Trim()
        {
            // Each pass removes the least recently used entry that is not playing; with capacity 8
            // and nine entries, one pass runs. If every entry is playing, selected stays null and
            // the cache is left above capacity.
            while (Loaded.Count > _capacity)
            {
                string selected = null; float oldest = Single.MaxValue;
                foreach (KeyValuePair<string, CacheEntry> pair in Loaded)
                {
                    if (pair.Value.LastUsed < oldest && !VoicePlayer.IsInUse(pair.Value.Clip)) { selected = pair.Key; oldest = pair.Value.LastUsed; }
                }
                if (selected == null) return;
                Evict(selected);
            }
        }

        private static void Evict(string key)
        {
            CacheEntry entry;
            if (!Loaded.TryGetValue(key, out entry)) return;
            Loaded.Remove(key);
            // A failure in UnloadAudioData is ignored, so Destroy and Dispose still run.
            if (entry.Clip != null) { try { entry.Clip.UnloadAudioData(); } catch {} UnityEngine.Object.Destroy(entry.Clip); }
            if (entry.Request != null) entry.Request.Dispose();
        }

        internal static void Clear()
        {
            List<string> keys = new List<string>(Loaded.Keys);
            for (int p = 0; p < keys.Count; p++) Evict(keys[p]);
            // A load that is still running finishes into an empty queue: its clip is cached, but
            // callbacks registered before Clear never fire.
            InFlight.Clear();
        }
    }
}
