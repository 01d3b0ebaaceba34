// Stand-in for UnityEngine.Networking (UnityWebRequest, UnityWebRequestMultimedia, DownloadHandler,
// DownloadHandlerAudioClip): only local file:/// URLs are read (at once, in SendWebRequest); audio is decoded
// by AudioDecode (WAV here, OGG through NVorbis, MP3 through NLayer). Any other URL fails with ConnectionError.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public long responseCode { get; private set; }
        bool sent, disposed;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            sent = true;
            var op = new UnityWebRequestAsyncOperation(this);
            // Perform and op.Finish both run before SendWebRequest returns, so isDone, result and
            // error are final at once; in Unity the request is still in progress on return and
            // these are set on a later frame.
            Perform();
            op.Finish();
            return op;
        }

        void Perform()
        {
            string path = LocalPath(url);
            byte[] bytes = null;
            try { if (path != null && File.Exists(path)) bytes = File.ReadAllBytes(path); }
            catch (Exception) { bytes = null; }
            if (bytes == null) { Finish(Result.ConnectionError, "Cannot connect to destination host", 0); return; }
            string err = downloadHandler?.StubReceive(bytes);
            if (err != null) Finish(Result.DataProcessingError, err, 200);
            else Finish(Result.Success, null, 200);
        }

        void Finish(Result r, string err, long code) { result = r; error = err; responseCode = code; isDone = true; }

        // file:///C:/x or file:///home/x (URL escapes decoded); null for any other scheme.
        internal static string LocalPath(string url)
        {
            if (url == null || !url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return null;
            string p = Uri.UnescapeDataString(url.Substring(7));
            if (p.StartsWith("localhost/", StringComparison.OrdinalIgnoreCase)) p = p.Substring(9);
            int i = 0;
            while (i < p.Length && p[i] == '/') i++;
            if (p.Length >= i + 2 && p[i + 1] == ':' && char.IsLetter(p[i])) return p.Substring(i);
            return "/" + p.Substring(i);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        internal void Finish() => StubComplete();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    public class DownloadHandler : IDisposable
    {
        byte[] received;
        public bool isDone { get; private set; }
        public string error { get; protected set; }
        public byte[] data => GetData();
        public string text => GetText();
        protected virtual byte[] GetData() => received;
        protected virtual string GetText() => received == null ? null : Encoding.UTF8.GetString(received);

        // Called with the whole body; returns an error text when the data can't be processed.
        internal string StubReceive(byte[] bytes)
        {
            received = bytes;
            error = Process(bytes);
            isDone = true;
            return error;
        }
        internal virtual string Process(byte[] bytes) => null;

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string uri;
        readonly AudioType type;
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip { get; private set; }

        public DownloadHandlerAudioClip(string url, AudioType audioType) { uri = url; type = audioType; }

        internal override string Process(byte[] bytes)
        {
            string path = UnityWebRequest.LocalPath(uri) ?? uri;
            audioClip = AudioDecode.Decode(bytes, type, Path.GetFileNameWithoutExtension(path), !streamAudio && !compressed, out string err);
            return err;
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            if (!(www.downloadHandler is DownloadHandlerAudioClip h))
                throw new InvalidOperationException("Can't get content from a UnityWebRequest whose download handler isn't a DownloadHandlerAudioClip");
            return h.audioClip;
        }
    }
}
