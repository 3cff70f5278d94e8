/*
 * Runs two-way voice. A background thread reads 48 kHz mono samples from the default OpenAL
 * capture device, cuts them into 960-sample frames and updates a mic level. It passes each frame
 * through a silence detector and frame validator, encodes it with Opus and hands the packet to
 * DataReceived. DecodeRemoteFrame keeps one decoder and one player per peer id and queues the
 * decoded PCM. SetEnabled builds or tears everything down; SetVisible only starts or stops capture
 * while enabled. State changes and decoding hold the sync lock, while the capture thread reads its
 * flags and the encoder without it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using App.Region;
using Canvas;
using Concentus;
using Concentus.Enums;
using Microsoft.Xna.Framework.Audio;

namespace MacInterop;

/// <summary>macOS 음성 — Concentus(managed Opus)로 보내고 받는다.
///           캡처=OpenAL 기본 캡처 장치,
///           재생=MonoGame DynamicSoundEffectInstance(상대별 하나), 인코드=Concentus OpusEncoder(48kHz 모노 960샘플, 24kbps, VoIP).</summary>
public sealed class VoiceSession : IVisibility
{
    /// <summary>자기 검사 — 켜면 인코드한 패킷을 곧바로 디코드해 로컬 재생기에 넣는다
    /// (인코더→디코더→출력의 전 경로 확인, 보내는 패킷은 그대로).</summary>
    private static readonly bool selfTest = Environment.GetEnvironmentVariable("JOYTALK3_VOICE_SELFTEST") == "1";

    private const int SampleRate = 48000; // Opus VoIP 표준
    private const int FrameSize = 960;    // 20ms @ 48kHz
    /// <summary>
    /// A peer's packets are dropped while its player holds more than this many queued buffers,
    /// about 2 s when each buffer is 960 samples.
    /// </summary>
    private const int MaxPendingBuffers = 100;
    /// <summary>
    /// Self-test packets decode under this key, in the same dictionary as real peers.
    /// </summary>
    private const int SelfTestPeer = int.MinValue;

    private readonly object sync = new object();
    /// <summary>
    /// Holds 100 ms at 48 kHz, the most any single read takes.
    /// </summary>
    private readonly short[] captureBuffer = new short[4800];   // 캡처 버퍼(샘플)
    /// <summary>
    /// Eight frames of space; samples that do not fit in the free space are dropped.
    /// </summary>
    private readonly short[] pendingSamples = new short[7680];  // 프레임으로 나누기 전 누적 샘플
    private readonly short[] frame = new short[960];

    private readonly SilenceDetector silenceDetector = new SilenceDetector();
    private readonly FrameValidator frameValidator = new FrameValidator { Log = message => Console.WriteLine("[voice] " + message) };

    private IOpusEncoder encoder;
    private readonly byte[] encodeBuffer = new byte[4000];
    /// <summary>
    /// Keyed by peer id and created on the first packet from each peer.
    /// </summary>
    private readonly Dictionary<int, (IOpusDecoder dec, DynamicSoundEffectInstance sfx)> decoders
        = new Dictionary<int, (IOpusDecoder, DynamicSoundEffectInstance)>();

    /// <summary>디코드 버퍼(120ms @ 48kHz 모노).</summary>
    private readonly short[] decodeBuffer = new short[5760];

    private nint captureDevice;
    private Thread captureThread;
    /// <summary>
    /// Volatile because StopCapture sets it on the caller's thread while the capture loop polls it.
    /// </summary>
    private volatile bool stopRequested;
    private int pendingCount;
    private float micLevel;
    private bool encoderReady;
    /// <summary>
    /// Starts true, so enabling opens the mic at once unless SetVisible(false) came first.
    /// </summary>
    private bool visible = true;
    /// <summary>
    /// True only while a capture thread was started on an open device.
    /// </summary>
    private bool pinned;

    public float GetMicLevel()
    {
        return micLevel;
    }

    private void SetMicLevel(float value)
    {
        micLevel = value;
    }

    public bool GetEncoderReady()
    {
        return encoderReady;
    }

    private void SetEncoderReady(bool value)
    {
        encoderReady = value;
    }

    public bool GetVisible()
    {
        return visible;
    }

    private void StoreVisible(bool value)
    {
        visible = value;
    }

    public bool IsPinned()
    {
        return pinned;
    }

    private void SetPinned(bool value)
    {
        pinned = value;
    }

    /// <summary>인코드된 패킷을 받는 곳.</summary>
    public Action<byte[]> DataReceived { get; set; }

    public bool IsEnabled() => GetEncoderReady();

    public void SetEnabled(bool enabled)
    {
        lock (sync)
        {
            // Asking for the current state does nothing. If Start throws, Shutdown rolls back, so
            // the session stays disabled.
            if (enabled == GetEncoderReady()) return;
            if (enabled)
            {
                try
                {
                    Start();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[voice] 시작 실패: " + ex.Message);
                    Shutdown();
                }
                return;
            }
            Shutdown();
        }
    }

    public void SetVisible(bool value)
    {
        lock (sync)
        {
            if (GetVisible() == value) return;
            StoreVisible(value);
            // While disabled only the flag is stored; Start reads it later to decide whether to
            // open the mic.
            if (!GetEncoderReady()) { SetPinned(false); return; } // 꺼진 상태 — 캡처 표시도 꺼짐
            if (value) StartCapture();
            else StopCapture();
        }
    }

    private void Start()
    {
        // Must come before StartCapture, which returns early when there is no encoder.
        encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        encoder.Bitrate = 24000;
        if (GetVisible()) StartCapture(); else SetPinned(false);
        // A mic failure is caught inside StartCapture, so the session still becomes enabled and
        // can only listen.
        SetEncoderReady(true);
    }

    private void StartCapture()
    {
        if (captureDevice != nint.Zero || encoder == null) return;
        pendingCount = 0;
        try
        {
            // The device buffer of 7680 sample frames is 160 ms at this rate.
            captureDevice = OpenAlCapture.OpenDefaultCapture(SampleRate, 7680);
            if (captureDevice == nint.Zero)
                throw new InvalidOperationException("캡처 장치 열기 실패(마이크 없음/권한 거부?)");
            OpenAlCapture.alcCaptureStart(captureDevice);
            // Cleared before the thread starts; a leftover true from StopCapture would end the new
            // loop at once.
            stopRequested = false;
            captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "MacMic" };
            captureThread.Start();
            SetPinned(true);
            Console.WriteLine("[voice] 마이크 시작 — OpenAL 기본 캡처 장치");
        }
        catch (Exception ex)
        {
            if (captureDevice != nint.Zero)
            {
                try { OpenAlCapture.alcCaptureCloseDevice(captureDevice); } catch { }
                captureDevice = nint.Zero;
            }
            SetPinned(false);
            Console.WriteLine("[voice] 마이크 열기 실패(듣기 전용): " + ex.Message);
        }
    }

    /// <summary>캡처 스레드: 쌓인 샘플을 읽어 960샘플 프레임으로 나누고, 레벨을 재고, 인코드해 내보낸다.</summary>
    private void CaptureLoop()
    {
        // The handle is copied once, so the loop keeps using the device it started with.
        nint device = captureDevice;
        while (!stopRequested && device != nint.Zero)
        {
            int available;
            try
            {
                OpenAlCapture.alcGetIntegerv(device, OpenAlCapture.CaptureSamplesAttribute, 1, out available);
            }
            catch
            {
                break;
            }

            if (available <= 0)
            {
                Thread.Sleep(10);
                continue;
            }

            // Reads at most 4800 samples per pass; the rest stays queued in OpenAL until the next
            // pass.
            int read = Math.Min(available, captureBuffer.Length);
            try
            {
                OpenAlCapture.alcCaptureSamples(device, captureBuffer, read);
            }
            catch
            {
                break;
            }

            IOpusEncoder currentEncoder = encoder;
            // Samples read while disabled or hidden are thrown away, which keeps the device buffer
            // drained.
            if (!GetEncoderReady() || !GetVisible() || currentEncoder == null) continue;

            int copied = Math.Min(read, pendingSamples.Length - pendingCount);
            Array.Copy(captureBuffer, 0, pendingSamples, pendingCount, copied);
            pendingCount += copied;

            int consumed = 0;
            // Example: 2000 pending samples yield two frames (1920), and the 80 left over move to
            // the front afterwards.
            while (pendingCount - consumed >= FrameSize)
            {
                Array.Copy(pendingSamples, consumed, frame, 0, FrameSize);
                consumed += FrameSize;

                double energy = 0d;
                for (int i = 0; i < FrameSize; i++)
                {
                    double sample = frame[i];
                    energy += sample * sample;
                }
                // Level is RMS over 8000, capped at 1: an RMS of 4000 gives 0.5.
                SetMicLevel((float)Math.Min(1d, Math.Sqrt(energy / FrameSize) / 8000d));

                // The mic level above is updated even for frames that are not sent.
                if (!silenceDetector.ShouldSend(frame, FrameSize) || !frameValidator.IsValid(frame, FrameSize)) continue;

                int length;
                try
                {
                    length = currentEncoder.Encode(frame, FrameSize, encodeBuffer, encodeBuffer.Length);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[voice] 인코딩 실패: " + ex.Message);
                    continue;
                }
                if (length <= 0) continue;

                // Copied out because encodeBuffer is overwritten by the next frame.
                byte[] packet = new byte[length];
                Buffer.BlockCopy(encodeBuffer, 0, packet, 0, length);
                DataReceived?.Invoke(packet);
                // The self-test path decodes locally through DecodeRemoteFrame, which takes the
                // sync lock.
                if (selfTest) DecodeRemoteFrame(SelfTestPeer, packet);
            }

            int remaining = pendingCount - consumed;
            if (remaining > 0 && consumed > 0) Array.Copy(pendingSamples, consumed, pendingSamples, 0, remaining);
            pendingCount = remaining;
        }
    }

    private void StopCapture()
    {
        stopRequested = true;
        // Waits at most 300 ms for the loop to exit before stopping and closing the device.
        try { captureThread?.Join(300); } catch { }
        captureThread = null;
        if (captureDevice != nint.Zero)
        {
            try
            {
                OpenAlCapture.alcCaptureStop(captureDevice);
                OpenAlCapture.alcCaptureCloseDevice(captureDevice);
            }
            catch { }
            captureDevice = nint.Zero;
        }
        pendingCount = 0;
        SetPinned(false);
    }

    private void Shutdown()
    {
        // Cleared first, so the capture loop skips encoding and DecodeRemoteFrame refuses new
        // packets.
        SetEncoderReady(false);
        StopCapture();
        // Errors are ignored per entry, so one bad player does not keep the rest from being
        // stopped.
        foreach ((IOpusDecoder dec, DynamicSoundEffectInstance sfx) entry in decoders.Values)
        {
            try
            {
                entry.sfx.Stop();
                entry.sfx.Dispose();
            }
            catch { }
        }
        decoders.Clear();
        encoder = null;
    }

    /// <summary>상대가 보낸 패킷을 디코드해 그 상대의 재생기에 넣는다.</summary>
    public void DecodeRemoteFrame(int peer, byte[] packet)
    {
        if (packet == null || packet.Length == 0) return;
        lock (sync)
        {
            // While disabled no packet is decoded and no decoder is created.
            if (!GetEncoderReady()) return;
            if (!decoders.TryGetValue(peer, out (IOpusDecoder dec, DynamicSoundEffectInstance sfx) entry))
            {
                IOpusDecoder decoder = OpusCodecFactory.CreateDecoder(SampleRate, 1);
                DynamicSoundEffectInstance sound;
                // With no audio output device the frame is dropped (listen fails quietly, the game goes on).
                try { sound = new DynamicSoundEffectInstance(SampleRate, AudioChannels.Mono); } catch (NoAudioHardwareException) { return; }
                sound.Play();
                entry = (decoder, sound);
                decoders[peer] = entry;
            }

            int samples;
            try
            {
                // FrameSize is the decode limit, so a packet that cannot decode within 960 samples
                // fails and is dropped.
                samples = entry.dec.Decode(packet, decodeBuffer, FrameSize, false);
            }
            catch
            {
                return;
            }
            if (samples <= 0) return;
            // Checked after decoding, so a dropped packet still passes through the decoder.
            if (entry.sfx.PendingBufferCount > MaxPendingBuffers) return;

            // Two bytes per 16-bit sample: 960 samples become 1920 bytes.
            byte[] pcm = new byte[samples * 2];
            Buffer.BlockCopy(decodeBuffer, 0, pcm, 0, samples * 2);
            entry.sfx.SubmitBuffer(pcm);
            // If the player is not playing after the submit, playback is restarted and any error
            // is ignored.
            if (entry.sfx.State != SoundState.Playing)
            {
                try { entry.sfx.Play(); } catch { }
            }
        }
    }
}
