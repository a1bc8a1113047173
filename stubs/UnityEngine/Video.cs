// Stand-in for the Unity engine (UnityEngine.Video): VideoPlayer and its enums. Nothing is decoded or
// drawn. Prepare checks the file the url names: a missing file raises errorReceived, otherwise
// prepareCompleted is raised on the next frame with length (mvhd) and width/height (tkhd) read from
// the mp4 header where present, else 0. After Play, time follows engine time and loopPointReached
// is raised once length seconds have passed. The player is a component, so the engine loop drives
// it through its Update like any other.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Video
{
    /// <summary>
    /// Fakes video playback with flags stepped once per frame. Prepare and Play only set flags and
    /// record the frame. Update, run by the engine, finishes preparing one frame later, then
    /// advances time and handles the end point. FinishPrepare gets length and size from Mp4Header,
    /// which walks the moov and trak boxes of the file.
    /// </summary>
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoAspectRatio { NoScaling = 0, FitVertically = 1, FitHorizontally = 2, FitInside = 3, FitOutside = 4, Stretch = 5 }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        public VideoSource source { get; set; } = VideoSource.VideoClip;
        public string url { get; set; } = "";
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public float playbackSpeed { get; set; } = 1f;
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitHorizontally;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public ushort controlledAudioTrackCount { get; set; }

        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        /// <summary>Seconds, from the mp4 header (mvhd duration / timescale); 0 when unknown.</summary>
        public double length { get; private set; }
        /// <summary>Pixels, from the first track header (tkhd) with a size; 0 when unknown.</summary>
        public uint width { get; private set; }
        public uint height { get; private set; }
        /// <summary>Seconds played.</summary>
        public double time { get; set; }

        private readonly bool[] _trackEnabled = new bool[64];
        private readonly AudioSource[] _trackSources = new AudioSource[64];
        private bool _preparing;
        private int _prepareFrame;
        private bool _playWhenPrepared;
        private int _playFrame;
        private bool _endRaised;

        public void EnableAudioTrack(ushort trackIndex, bool enabled) { if (trackIndex < _trackEnabled.Length) _trackEnabled[trackIndex] = enabled; }
        public bool IsAudioTrackEnabled(ushort trackIndex) => trackIndex < _trackEnabled.Length && _trackEnabled[trackIndex];
        /// <summary>
        /// The source is only stored, and no audio is ever routed to it, unlike Unity, which plays
        /// the track through it.
        /// </summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { if (trackIndex < _trackSources.Length) _trackSources[trackIndex] = source; }
        public AudioSource GetTargetAudioSource(ushort trackIndex) => trackIndex < _trackSources.Length ? _trackSources[trackIndex] : null;

        /// <summary>Starts preparing; the result (prepareCompleted or errorReceived) comes on the next frame.</summary>
        public void Prepare()
        {
            if (isPrepared || _preparing) return;
            _preparing = true;
            _prepareFrame = Time.frameCount;
        }

        /// <summary>Plays from the current time; an unprepared player prepares first and plays when ready.</summary>
        public void Play()
        {
            if (!isPrepared)
            {
                _playWhenPrepared = true;
                Prepare();
                return;
            }
            if (isPlaying) return;
            isPlaying = true;
            isPaused = false;
            _playFrame = Time.frameCount;
            started?.Invoke(this);
        }

        public void Pause()
        {
            if (!isPlaying) return;
            isPlaying = false;
            isPaused = true;
        }

        /// <summary>Stops, rewinds and drops the prepared state (a later Play prepares again).</summary>
        public void Stop()
        {
            isPlaying = false;
            isPaused = false;
            isPrepared = false;
            _preparing = false;
            _playWhenPrepared = false;
            _endRaised = false;
            time = 0;
        }

        private void Update()
        {
            if (_preparing && Time.frameCount > _prepareFrame) FinishPrepare();
            if (!isPlaying || Time.frameCount <= _playFrame) return;
            time += Time.unscaledDeltaTime * playbackSpeed;
            if (length <= 0 || time < length || _endRaised) return;
            _endRaised = true;
            if (isLooping)
            {
                time %= length;
                _endRaised = false;
            }
            else
            {
                time = length;
                isPlaying = false;
            }
            loopPointReached?.Invoke(this);
        }

        private void FinishPrepare()
        {
            _preparing = false;
            string path = LocalPath(url);
            // Only a Url source can be prepared in this stub. A VideoClip source, which Unity
            // plays, always ends in errorReceived here.
            if (source != VideoSource.Url || string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                _playWhenPrepared = false;
                string message = source != VideoSource.Url ? "VideoPlayer: no url source set"
                    : "VideoPlayer cannot play url : " + url + " (file not found)";
                errorReceived?.Invoke(this, message);
                return;
            }
            length = 0; width = height = 0;
            try { Mp4Header.Read(path, out double seconds, out uint w, out uint h); length = seconds; width = w; height = h; }
            catch (Exception) { } // unreadable header: size and length stay unknown
            isPrepared = true;
            time = 0;
            _endRaised = false;
            prepareCompleted?.Invoke(this);
            if (_playWhenPrepared && isPrepared) { _playWhenPrepared = false; Play(); }
        }

        /// <summary>A file:// url becomes its local path (unescaped); anything else is taken as a path.</summary>
        private static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                try { return new Uri(url).LocalPath; }
                catch (UriFormatException) { return url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? url.Substring(7) : url; }
            }
            return url;
        }
    }

    /// <summary>Reads the movie duration (moov/mvhd) and the first sized track (moov/trak/tkhd) of an ISO media file.</summary>
    internal static class Mp4Header
    {
        internal static void Read(string path, out double seconds, out uint width, out uint height)
        {
            seconds = 0; width = 0; height = 0;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            double s = 0; uint w = 0, h = 0;
            Walk(fs, 0, fs.Length, 0, ref s, ref w, ref h);
            seconds = s; width = w; height = h;
        }

        private static void Walk(Stream fs, long start, long end, int depth, ref double seconds, ref uint width, ref uint height)
        {
            long pos = start;
            var head = new byte[16];
            while (pos + 8 <= end && depth < 8)
            {
                fs.Position = pos;
                if (!ReadFully(fs, head, 8)) return;
                long size = U32(head, 0);
                string type = Encoding.ASCII.GetString(head, 4, 4);
                int headerLen = 8;
                if (size == 1)
                {
                    if (!ReadFully(fs, head, 8)) return;
                    size = (long)U64(head, 0);
                    headerLen = 16;
                }
                else if (size == 0) size = end - pos;
                if (size < headerLen || pos + size > end) return;
                long body = pos + headerLen, bodyLen = size - headerLen;

                switch (type)
                {
                    case "moov":
                    case "trak":
                        Walk(fs, body, body + bodyLen, depth + 1, ref seconds, ref width, ref height);
                        break;
                    case "mvhd":
                        if (seconds == 0) seconds = ReadMvhd(fs, body, bodyLen);
                        break;
                    case "tkhd":
                        if (width == 0 || height == 0) ReadTkhd(fs, body, bodyLen, ref width, ref height);
                        break;
                }
                pos += size;
            }
        }

        private static double ReadMvhd(Stream fs, long body, long len)
        {
            var b = new byte[32];
            fs.Position = body;
            int n = (int)Math.Min(len, b.Length);
            if (!ReadFully(fs, b, n) || n < 20) return 0;
            byte version = b[0];
            ulong timescale, duration;
            if (version == 1)
            {
                if (n < 32) return 0;
                timescale = U32(b, 20);          // ver/flags 4, creation 8, modification 8
                duration = U64(b, 24);
            }
            else
            {
                timescale = U32(b, 12);          // ver/flags 4, creation 4, modification 4
                duration = U32(b, 16);
            }
            if (timescale == 0 || duration == 0 || duration == ulong.MaxValue || (version == 0 && duration == uint.MaxValue)) return 0;
            return (double)duration / timescale;
        }

        private static void ReadTkhd(Stream fs, long body, long len, ref uint width, ref uint height)
        {
            var b = new byte[96];
            fs.Position = body;
            int n = (int)Math.Min(len, b.Length);
            if (!ReadFully(fs, b, n) || n < 1) return;
            // After the times/ids: reserved 8, layer 2, alternate group 2, volume 2, reserved 2,
            // matrix 36, then width and height as 16.16 fixed point.
            int off = b[0] == 1 ? 4 + 8 + 8 + 4 + 4 + 8 : 4 + 4 + 4 + 4 + 4 + 4;
            off += 8 + 2 + 2 + 2 + 2 + 36;
            if (off + 8 > n) return;
            uint w = (uint)(U32(b, off) >> 16), h = (uint)(U32(b, off + 4) >> 16);
            if (w > 0 && h > 0) { width = w; height = h; }
        }

        private static bool ReadFully(Stream s, byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int r = s.Read(buf, got, count - got);
                if (r <= 0) return false;
                got += r;
            }
            return true;
        }

        private static uint U32(byte[] b, int i) => (uint)((b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3]);
        private static ulong U64(byte[] b, int i) => ((ulong)U32(b, i) << 32) | U32(b, i + 4);
    }
}
