/*
 * Audio tap for the clip window's "外放" switch. VideoClipProvider adds it to the video player's
 * GameObject, after the AudioSource the player feeds, so the engine runs its OnAudioFilterRead on
 * the audio thread with the clip's mixed samples. While ClipAudioRelay is forwarding, the tap
 * hands a mono copy of those samples (with the output sample rate) to the relay; the buffer the
 * engine passes in is never modified, so the local player hears the clip as before.
 */
using UnityEngine;

namespace PeakCoinMod
{
    /// <summary>
    /// 短片音频抓取：只复制、不改动本机听到的声音。
    /// </summary>
    public class ClipAudioTap : MonoBehaviour
    {
        /// <summary>
        /// Output sample rate, read on the main thread in Awake: the audio thread must not call
        /// engine APIs.
        /// </summary>
        int _sampleRate;

        private void Awake()
        {
            _sampleRate = ClipAudioRelay.SafeOutputRate();
        }

        /// <summary>
        /// Audio thread: copies the interleaved block to the relay when forwarding is on. The
        /// data array is left untouched.
        /// </summary>
        public void OnAudioFilterRead(float[] data, int channels)
        {
            // 外放未开时什么也不做（不加锁，开销最小）
            if (!ClipAudioRelay.Forwarding || data == null) return;
            ClipAudioRelay.Capture(data, channels, _sampleRate);
        }
    }
}
