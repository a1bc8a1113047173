/*
 * The clip window's "外放" switch: sends the sound of the clip this player is watching to the
 * other players of the room, apart from voice chat, as Photon event 171 carrying raw byte packets.
 *
 * Sending side: ClipAudioTap (on the video player's object, audio thread) hands its samples to
 * Capture while forwarding is on; Tick (main thread, each frame) packs what was captured into
 * packets and raises them to ReceiverGroup.Others.
 * Receiving side: ClientNet hands every 171 packet from another player to OnPacket (main thread),
 * which decodes it, resamples it to this engine's output rate and queues it on a hidden,
 * persistent object whose AudioSource plays at ClipFlow.Volume; ClipAudioPlayback's
 * OnAudioFilterRead (audio thread) pulls the queue. Both buffers are locked because the two
 * threads share them.
 *
 * Packet (little-endian): 'P' 'A' magic, version byte 1, int32 sample rate (8000..192000),
 * uint16 sample count (1..MaxSamplesPerPacket), then that many int16 mono samples. Any other
 * length or value is malformed and the packet is dropped.
 */
using System;
using System.Buffers.Binary;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakCoinMod
{
    /// <summary>
    /// 外放：短片声音单独走 Photon 事件 171 广播给其他玩家（不经语音）。
    /// </summary>
    public static class ClipAudioRelay
    {
        /// <summary>Largest sample count one packet carries (2 + 1 + 4 + 2 header bytes + 2 per sample).</summary>
        public const int MaxSamplesPerPacket = 4096;
        const int HeaderSize = 9;
        const byte Magic0 = (byte)'P', Magic1 = (byte)'A', Version = 1;
        const int MinRate = 8000, MaxRate = 192000;
        /// <summary>Seconds of captured audio kept when Tick does not drain in time; older samples go first.</summary>
        const float CaptureSeconds = 2f;

        static volatile bool _forwarding;
        static readonly object _captureLock = new object();
        static SampleRing _capture = new SampleRing(96000);
        static int _captureRate = 48000;

        static GameObject _playbackGo;
        static ClipAudioPlayback _playback;

        /// <summary>True while this player's clip sound is being forwarded.</summary>
        public static bool Forwarding { get { return _forwarding; } }

        /// <summary>
        /// The hidden playback component for received audio, or null before the first packet (or
        /// after Shutdown). A test plays the audio thread's part by calling its OnAudioFilterRead.
        /// </summary>
        public static ClipAudioPlayback Playback
        {
            get { return _playback != null && _playback.gameObject != null ? _playback : null; }
        }

        /// <summary>
        /// Turns forwarding on. Returns true only while this player is in a room with at least one
        /// other player and a video clip is playing; otherwise forwarding stays off.
        /// </summary>
        public static bool Enable()
        {
            if (!CanForward(true))
            {
                Disable();
                return false;
            }
            if (_forwarding) return true;
            lock (_captureLock)
            {
                _capture.Clear();
                _forwarding = true;
            }
            ModContext.LogInfo("[客户端] 外放已开启：短片声音经事件 171 转发给其他玩家。");
            return true;
        }

        /// <summary>Turns forwarding off and drops the captured samples not yet sent.</summary>
        public static void Disable()
        {
            bool was;
            lock (_captureLock)
            {
                was = _forwarding;
                _forwarding = false;
                _capture.Clear();
            }
            if (was) ModContext.LogInfo("[客户端] 外放已关闭。");
        }

        /// <summary>
        /// Each frame: while forwarding, packs the captured samples into packets and raises them
        /// to the other players. Leaving the room or the end of the video clip turns forwarding off.
        /// </summary>
        public static void Tick()
        {
            if (!_forwarding) return;
            if (!CanForward(false))
            {
                // 离开房间或视频短片已结束：停止转发
                Disable();
                return;
            }
            float[] samples;
            int rate;
            lock (_captureLock)
            {
                if (_capture.Count == 0) return;
                samples = new float[_capture.Count];
                _capture.Read(samples, 0, samples.Length);
                rate = _captureRate;
            }
            // 单人房间里没人可收：抓到的丢掉即可
            if (OtherPlayers() == 0) return;
            for (int offset = 0; offset < samples.Length; offset += MaxSamplesPerPacket)
            {
                int n = Math.Min(MaxSamplesPerPacket, samples.Length - offset);
                byte[] packet = Encode(samples, offset, n, rate);
                try
                {
                    RaiseEventOptions opt = new RaiseEventOptions();
                    opt.Receivers = ReceiverGroup.Others;
                    PhotonNetwork.RaiseEvent(Protocol.ClipAudio, packet, opt, SendOptions.SendReliable);
                }
                catch (Exception e)
                {
                    ModContext.LogError("[客户端] 外放发送失败: " + e.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// A packet from another player (ClientNet, main thread): decoded and queued for playback
        /// on the hidden audio object. A malformed packet is dropped.
        /// </summary>
        public static void OnPacket(byte[] packet)
        {
            short[] pcm;
            int rate;
            if (!TryDecode(packet, out pcm, out rate)) return;   // 格式不对：丢弃
            ClipAudioPlayback pb = EnsurePlayback();
            if (pb == null) return;
            pb.Enqueue(pcm, rate);
        }

        /// <summary>
        /// The mod was turned off: forwarding off, received audio stopped and dropped, and the
        /// hidden playback object destroyed (it comes back with the next packet).
        /// </summary>
        public static void Shutdown()
        {
            Disable();
            ClipAudioPlayback pb = _playback;
            GameObject go = _playbackGo;
            _playback = null;
            _playbackGo = null;
            if (pb != null) pb.Clear();
            if (go != null)
            {
                try
                {
                    AudioSource src = go.GetComponent<AudioSource>();
                    if (src != null) src.Stop();
                }
                catch { }
                try { UnityEngine.Object.Destroy(go); } catch { }
            }
        }

        // ------------------------------------------------------------------ capture (audio thread)

        /// <summary>
        /// Called by ClipAudioTap on the audio thread: downmixes the interleaved block to mono and
        /// appends it to the capture buffer while forwarding is on.
        /// </summary>
        internal static void Capture(float[] data, int channels, int sampleRate)
        {
            if (channels < 1) channels = 1;
            int frames = data.Length / channels;
            if (frames == 0) return;
            lock (_captureLock)
            {
                // 在锁内再查一次：Disable 之后不能再留下样本
                if (!_forwarding) return;
                if (sampleRate >= MinRate && sampleRate <= MaxRate && sampleRate != _captureRate)
                {
                    _capture.Clear();
                    _captureRate = sampleRate;
                }
                int cap = (int)(_captureRate * CaptureSeconds);
                if (_capture.Capacity != cap) _capture = new SampleRing(cap);
                for (int f = 0; f < frames; f++)
                {
                    float sum = 0f;
                    int b = f * channels;
                    for (int c = 0; c < channels; c++) sum += data[b + c];
                    _capture.Write(sum / channels);
                }
            }
        }

        // ------------------------------------------------------------------ packets

        /// <summary>Packs n mono samples starting at offset as one packet (see the file header).</summary>
        internal static byte[] Encode(float[] samples, int offset, int n, int rate)
        {
            byte[] p = new byte[HeaderSize + n * 2];
            p[0] = Magic0; p[1] = Magic1; p[2] = Version;
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(p, 3, 4), rate);
            BinaryPrimitives.WriteUInt16LittleEndian(new Span<byte>(p, 7, 2), (ushort)n);
            for (int i = 0; i < n; i++)
            {
                float s = samples[offset + i];
                if (float.IsNaN(s)) s = 0f;
                if (s > 1f) s = 1f; else if (s < -1f) s = -1f;
                short v = (short)Math.Round(s * 32767f);
                BinaryPrimitives.WriteInt16LittleEndian(new Span<byte>(p, HeaderSize + i * 2, 2), v);
            }
            return p;
        }

        /// <summary>Reads a packet; false for anything that is not exactly the format in the file header.</summary>
        internal static bool TryDecode(byte[] p, out short[] pcm, out int rate)
        {
            pcm = null;
            rate = 0;
            if (p == null || p.Length < HeaderSize + 2) return false;
            if (p[0] != Magic0 || p[1] != Magic1 || p[2] != Version) return false;
            rate = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(p, 3, 4));
            int n = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(p, 7, 2));
            if (rate < MinRate || rate > MaxRate) return false;
            if (n < 1 || n > MaxSamplesPerPacket || p.Length != HeaderSize + n * 2) return false;
            pcm = new short[n];
            for (int i = 0; i < n; i++) pcm[i] = BinaryPrimitives.ReadInt16LittleEndian(new ReadOnlySpan<byte>(p, HeaderSize + i * 2, 2));
            return true;
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>
        /// In a room, not alone (when needAudience), and a video clip is the active clip.
        /// </summary>
        static bool CanForward(bool needAudience)
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return false;
                if (needAudience && OtherPlayers() == 0) return false;
            }
            catch { return false; }
            return ClipFlow.Busy && ClipFlow.Active is VideoClipProvider;
        }

        static int OtherPlayers()
        {
            try
            {
                Photon.Realtime.Player[] list = PhotonNetwork.PlayerList;
                return list == null ? 0 : Math.Max(0, list.Length - 1);
            }
            catch { return 0; }
        }

        /// <summary>The engine's output sample rate (48000 when it cannot be read).</summary>
        internal static int SafeOutputRate()
        {
            try
            {
                int r = AudioSettings.outputSampleRate;
                return r >= MinRate && r <= MaxRate ? r : 48000;
            }
            catch { return 48000; }
        }

        static ClipAudioPlayback EnsurePlayback()
        {
            // 对象被销毁（换场景外的清理、测试重置）后重新创建
            if (_playback != null && _playbackGo != null && _playback.gameObject == _playbackGo) return _playback;
            try
            {
                _playbackGo = new GameObject("PeakCoinClipAudioRelay");
                _playbackGo.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_playbackGo);
                AudioSource src = _playbackGo.AddComponent<AudioSource>();   // 先加音源，再加滤波器组件
                src.playOnAwake = false;
                src.volume = Mathf.Clamp01(ClipFlow.Volume);
                _playback = _playbackGo.AddComponent<ClipAudioPlayback>();
                return _playback;
            }
            catch (Exception e)
            {
                ModContext.LogError("[客户端] 外放播放对象创建失败: " + e.Message);
                _playback = null;
                _playbackGo = null;
                return null;
            }
        }

        internal static void Forget(ClipAudioPlayback pb)
        {
            if (_playback == pb) { _playback = null; _playbackGo = null; }
        }
    }

    /// <summary>
    /// 外放接收端：隐藏常驻对象上的播放组件。主线程入队，音频线程在 OnAudioFilterRead 里取样本。
    /// </summary>
    public class ClipAudioPlayback : MonoBehaviour
    {
        /// <summary>Seconds of received audio kept at most; beyond it the oldest samples go (keeps latency bounded).</summary>
        const float MaxQueueSeconds = 1.5f;

        readonly object _lock = new object();
        SampleRing _queue;
        int _outputRate = 48000;
        AudioSource _source;

        // 跨包线性重采样的状态
        int _lastRate;
        double _phase;
        float _prev;

        /// <summary>The engine output rate the queue is kept at.</summary>
        public int OutputRate { get { return _outputRate; } }

        /// <summary>Mono samples waiting to be played.</summary>
        public int Buffered { get { lock (_lock) { return _queue.Count; } } }

        private void Awake()
        {
            _outputRate = ClipAudioRelay.SafeOutputRate();
            _queue = new SampleRing((int)(_outputRate * MaxQueueSeconds));
            _source = GetComponent<AudioSource>();
        }

        private void Update()
        {
            // 音量每帧跟随短片窗口的滑杆
            if (_source == null) return;
            _source.volume = Mathf.Clamp01(ClipFlow.Volume);
            if (Buffered > 0 && !_source.isPlaying) _source.Play();
        }

        private void OnDestroy()
        {
            Clear();
            ClipAudioRelay.Forget(this);
        }

        /// <summary>Main thread: queues a decoded packet, resampled to the output rate.</summary>
        internal void Enqueue(short[] pcm, int rate)
        {
            if (pcm == null || pcm.Length == 0 || rate <= 0) return;
            lock (_lock)
            {
                if (rate != _lastRate || _queue.Count == 0)
                {
                    // 采样率变了或队列已空：重采样从头开始
                    _lastRate = rate;
                    _phase = 0;
                    _prev = pcm[0] / 32767f;
                }
                double step = (double)rate / _outputRate;
                int n = pcm.Length;
                double pos = _phase;
                while (pos <= n - 1)
                {
                    int i = (int)Math.Floor(pos);
                    float frac = (float)(pos - i);
                    float a = i < 0 ? _prev : pcm[i] / 32767f;
                    float b = i + 1 < n ? pcm[i + 1] / 32767f : a;
                    _queue.Write(a + (b - a) * frac);
                    pos += step;
                }
                _phase = pos - n;
                _prev = pcm[n - 1] / 32767f;
            }
            if (_source != null)
            {
                _source.volume = Mathf.Clamp01(ClipFlow.Volume);
                if (!_source.isPlaying) _source.Play();
            }
        }

        /// <summary>Drops everything queued.</summary>
        internal void Clear()
        {
            lock (_lock)
            {
                if (_queue != null) _queue.Clear();
                _phase = 0;
                _lastRate = 0;
            }
        }

        /// <summary>
        /// Audio thread: fills the block with queued samples (the same sample on every channel)
        /// and silence once the queue runs dry.
        /// </summary>
        public void OnAudioFilterRead(float[] data, int channels)
        {
            if (data == null) return;
            if (channels < 1) channels = 1;
            lock (_lock)
            {
                int frames = data.Length / channels;
                for (int f = 0; f < frames; f++)
                {
                    float s = _queue != null && _queue.Count > 0 ? _queue.ReadOne() : 0f;
                    int b = f * channels;
                    for (int c = 0; c < channels; c++) data[b + c] = s;
                }
                for (int i = frames * channels; i < data.Length; i++) data[i] = 0f;
            }
        }
    }

    /// <summary>Fixed-size float ring; the oldest sample is overwritten when full. Not thread-safe by itself.</summary>
    internal sealed class SampleRing
    {
        readonly float[] _buf;
        int _head, _count;

        public SampleRing(int capacity) { _buf = new float[Math.Max(1, capacity)]; }

        public int Capacity { get { return _buf.Length; } }
        public int Count { get { return _count; } }

        public void Clear() { _head = 0; _count = 0; }

        public void Write(float s)
        {
            int tail = (_head + _count) % _buf.Length;
            _buf[tail] = s;
            if (_count < _buf.Length) _count++;
            else _head = (_head + 1) % _buf.Length;   // 满了：挤掉最旧的
        }

        public float ReadOne()
        {
            float s = _buf[_head];
            _head = (_head + 1) % _buf.Length;
            _count--;
            return s;
        }

        public int Read(float[] dst, int offset, int n)
        {
            n = Math.Min(n, _count);
            for (int i = 0; i < n; i++) dst[offset + i] = ReadOne();
            return n;
        }
    }
}
