/*
 * Plays a looping synthesized ring tone through the local sound device, routed to the left, right
 * or both stereo channels according to per-owner requests. Callers set or clear a pan for an owner
 * object through SetRequest. Under a lock, all current requests are merged into one channel mask,
 * and Apply restarts playback only when that mask changes. Three stereo WAV buffers are built
 * lazily from the same warble, each with silence in its muted channel, and playback failures are
 * reported through OnLog rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Text;

namespace HikariDenwaPbx
{
    public static class LocalRingtone
    {
        public static event Action<string>? OnLog;

        private const int SampleRate = 8000;
        /// <summary>
        /// Serializes changes to Requests and to the player fields; SetRequest holds it across the
        /// whole Apply call.
        /// </summary>
        private static readonly object Gate = new object();

        // 3 つの "受話口あてステレオ WAV" は初回アクセスまで生成しない
        private static readonly Lazy<byte[]> LeftOnlyWav = new Lazy<byte[]>(() => BuildWav(left: true, right: false));
        private static readonly Lazy<byte[]> RightOnlyWav = new Lazy<byte[]>(() => BuildWav(left: false, right: true));
        private static readonly Lazy<byte[]> BothWav = new Lazy<byte[]>(() => BuildWav(left: true, right: true));

        /// <summary>
        /// Keyed by owner reference, so a second SetRequest from the same owner replaces its pan
        /// instead of adding another entry.
        /// </summary>
        private static readonly Dictionary<object, AudioPan> Requests = new Dictionary<object, AudioPan>();

        private static SoundPlayer? _player;
        private static MemoryStream? _stream;
        /// <summary>
        /// Records which buffer is looping so Apply can skip a restart when the merged mask is
        /// unchanged.
        /// </summary>
        private static ChannelMask _playing = ChannelMask.None;

        private enum ChannelMask { None, LeftOnly, RightOnly, Both }

        // ---- public API ----

        // オーナーごとに「今の着信音パン」をセットする(着信開始で書く、終了で null)。
        // Left は左耳、Right は右耳、Center は両方の耳に。
        public static void SetRequest(object owner, AudioPan? pan)
        {
            lock (Gate)
            {
                if (pan.HasValue) Requests[owner] = pan.Value;
                else Requests.Remove(owner);
                // Recomputed after every change: owners with Left and Right together give Both,
                // and clearing the Right owner drops the mask to LeftOnly, which restarts the
                // loop.
                Apply(ResolveMask());
            }
        }

        private static ChannelMask ResolveMask()
        {
            bool hasLeft = false, hasRight = false;
            foreach (var p in Requests.Values)
            {
                // Center counts toward both ears.
                hasLeft |= p == AudioPan.Left || p == AudioPan.Center;
                hasRight |= p == AudioPan.Center || p == AudioPan.Right;
            }

            if (hasLeft && hasRight) return ChannelMask.Both;
            if (hasLeft) return ChannelMask.LeftOnly;
            if (hasRight) return ChannelMask.RightOnly;
            return ChannelMask.None;
        }

        // 必要なら先に止めてから選んだ種別で鳴らし直す(同種別が鳴っていたら何もしない)。
        private static void Apply(ChannelMask mask)
        {
            if (mask == _playing) return;
            // Stopping before the None check is what silences the tone once every request has been
            // cleared.
            Stop();
            if (mask == ChannelMask.None) return;

            try
            {
                byte[] wav;
                switch (mask)
                {
                    case ChannelMask.LeftOnly: wav = LeftOnlyWav.Value; break;
                    case ChannelMask.RightOnly: wav = RightOnlyWav.Value; break;
                    default: wav = BothWav.Value; break;
                }
                var stream = new MemoryStream(wav);
                var player = new SoundPlayer(stream);
                player.Load();
                player.PlayLooping();
                // These fields are stored only after PlayLooping returns, and the catch resets
                // _playing to None, so the next request that resolves to a non-None mask tries
                // playback again.
                _stream = stream;
                _player = player;
                _playing = mask;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"[着信音] 再生に失敗しました({ex.GetType().Name}: {ex.Message})。");
                _playing = ChannelMask.None;
            }
        }

        private static void Stop()
        {
            // Stop exceptions are swallowed so the disposal and reset below still run.
            try { _player?.Stop(); } catch { }
            _player?.Dispose();
            _player = null;
            _stream?.Dispose();
            _stream = null;
            _playing = ChannelMask.None;
        }

        // ---- synthesis ----

        // 527/655 Hz を 25ms ごとに切り替えるウォーブルを 1 秒鳴らし、残り 2 秒は無音。計 3 秒ぶんのモノラルのサンプル列を返す。
        private static short[] BuildRingerWarbleSamples()
        {
            int total = SampleRate * 3;        // 24000 frames = 3 s
            int phaseLenSamples = 200;         // 200 frames = 25 ms per tone
            short[] samples = new short[total];
            double phase = 0;

            // Only the first 8000 samples are written; the silent part is simply the
            // zero-initialized remainder of the array.
            for (int i = 0; i < SampleRate; i++)
            {
                // Integer division switches tone every 200 samples: samples 0–199 use 527 Hz and
                // 200–399 use 655 Hz. Phase carries across each switch, so the wave has no jump.
                double freq = (i / phaseLenSamples) % 2 == 0 ? 527.0 : 655.0;
                phase += 2.0 * Math.PI * freq / SampleRate;
                if (phase > 2.0 * Math.PI) phase -= 2.0 * Math.PI;
                // A peak of 8000 stays well below the 32767 limit of a 16-bit sample.
                samples[i] = (short)(Math.Sin(phase) * 8000);
            }
            return samples;
        }

        // 44byte ヘッダ付きの 16-bit 2ch WAV を手書きする。
        // left/right に true を指定したチャネルにだけ音を流す。
        private static byte[] BuildWav(bool left, bool right)
        {
            var mono = BuildRingerWarbleSamples();
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true))
            {
                // For 24000 frames with 2 bytes and 2 channels this gives 96000 bytes.
                int dataSize = mono.Length * 2 * 2;

                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size excludes its own 8-byte header: 4 for "WAVE", 24 for the fmt chunk
                // and 8 for the data header, giving 36 plus the data.
                writer.Write(36 + dataSize);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));

                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                writer.Write(16);
                writer.Write((short)1);            // PCM
                writer.Write((short)2);            // channels
                writer.Write(SampleRate);          // sample rate
                writer.Write(SampleRate * 2 * 2);  // byte rate = sample rate × (bits/8) × channels
                writer.Write((short)(2 * 2));      // block align
                writer.Write((short)16);           // bits per sample

                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataSize);

                // Each frame is interleaved left then right, and a muted channel gets zero.
                foreach (short v in mono)
                {
                    writer.Write(left ? v : (short)0);
                    writer.Write(right ? v : (short)0);
                }

                return ms.ToArray();
            }
        }
    }
}
