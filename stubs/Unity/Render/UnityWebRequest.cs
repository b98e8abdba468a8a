// Stand-in for Unity's UnityEngine.Networking web requests (no network here): file:// URLs are read from disk at once; any other URL fails.
using System;
using System.IO;
using System.Text;
namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public bool isDone { get; internal set; }
        internal virtual void Received(string path) { }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType m_type;
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { m_type = audioType; }
        public bool compressed { get; set; }
        public AudioClip audioClip { get; private set; }
        // WAV (16-bit PCM) is decoded; other kinds give a clip without samples, named after the file.
        internal override void Received(string path)
        {
            int ch = 1, rate = 44100; float[] s = new float[0];
            if (m_type == AudioType.WAV && data.Length > 44)
                for (int at = 12; at + 8 <= data.Length;)
                {
                    string id = Encoding.ASCII.GetString(data, at, 4); int len = BitConverter.ToInt32(data, at + 4);
                    if (id == "fmt ") { ch = BitConverter.ToInt16(data, at + 10); rate = BitConverter.ToInt32(data, at + 12); }
                    if (id == "data") { len = Math.Min(len, data.Length - at - 8); s = new float[len / 2]; for (int i = 0; i < s.Length; i++) s[i] = BitConverter.ToInt16(data, at + 8 + i * 2) / 32768f; break; }
                    at += 8 + len + (len & 1);
                }
            audioClip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), s.Length / Math.Max(1, ch), Math.Max(1, ch), rate, false);
            audioClip.SetData(s, 0);
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;
        /// <summary>
        /// The request finishes before this returns and never touches the network, so only file
        /// URLs succeed, and the returned operation is a fresh empty object, whereas Unity sends
        /// asynchronously.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var u = new Uri(url);
                if (!u.IsFile) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
                else if (!File.Exists(u.LocalPath)) { result = Result.ConnectionError; error = "Cannot open file " + u.LocalPath; }
                else { var d = downloadHandler ?? (downloadHandler = new DownloadHandler()); d.data = File.ReadAllBytes(u.LocalPath); d.Received(u.LocalPath); d.isDone = true; result = Result.Success; }
            }
            catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
            return new UnityWebRequestAsyncOperation();
        }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
