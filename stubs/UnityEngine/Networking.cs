// Stand-in for UnityEngine.Networking's audio download: reads a local file URI and hands back an
// AudioClip on a later frame when the file is an Ogg stream. Nothing is decoded.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip Clip;

        public bool streamAudio { get; set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            DownloadHandlerAudioClip handler = www.downloadHandler as DownloadHandlerAudioClip;
            return handler != null ? handler.Clip : null;
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        internal UnityWebRequest(string url, DownloadHandler handler) { this.url = url; downloadHandler = handler; }

        public string url { get; private set; }
        public DownloadHandler downloadHandler { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation();
            string path = new Uri(url).LocalPath;
            byte[] data = null;
            string failure = null;
            // The file is read at once on the calling frame, while Unity reads in the background;
            // only the result waits for the next frame.
            try { data = File.ReadAllBytes(path); }
            catch (Exception exception) { failure = exception.Message; }
            result = Result.InProgress;
            EngineLoop.CompleteNextFrame(operation, delegate
            {
                if (failure != null) { result = Result.ConnectionError; error = "Cannot read " + url + ": " + failure; return; }
                if (data.Length < 4 || data[0] != 'O' || data[1] != 'g' || data[2] != 'g' || data[3] != 'S') { result = Result.DataProcessingError; error = "Not an Ogg stream: " + url; return; }
                AudioClip clip = new AudioClip();
                clip.name = Path.GetFileNameWithoutExtension(path);
                DownloadHandlerAudioClip handler = downloadHandler as DownloadHandlerAudioClip;
                if (handler != null) handler.Clip = clip;
                result = Result.Success;
            });
            return operation;
        }

        public void Dispose() { if (downloadHandler != null) downloadHandler.Dispose(); }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            // audioType is ignored and only an Ogg header is checked, whereas Unity decodes the
            // clip in the format that audioType names.
            return new UnityWebRequest(uri, new DownloadHandlerAudioClip());
        }
    }
}
