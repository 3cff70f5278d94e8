/*
 * Plays background music by decoding MP3 data with NLayer on a dedicated thread and feeding 16-bit
 * PCM into a MonoGame dynamic sound instance, and plays short sound effects from a per-path cache.
 * Local tracks open at once. Remote tracks are downloaded on the thread pool into memory and
 * started only if no newer request arrived meanwhile. A generation counter, bumped by StopMusic
 * and by each play request that goes ahead, decides whether a finished download may still start.
 * Track, path, generation, music volume, mute and both sound collections are changed under one
 * lock; the effects volume is not.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Audio;
using NLayer;

namespace Audio;

public sealed class BackgroundMusicPlayer : global::b.AudioPlayerBase
{
    /// <summary>
    /// Upper limit on the bytes kept from one download; once the next chunk would pass it, reading
    /// stops and what was buffered so far is played.
    /// </summary>
    private const int MaxDownloadBytes = 67108864;

    /// <summary>
    /// Shared by all downloads so connections are reused; its 30-second timeout bounds each
    /// GetAsync call, and a timeout surfaces as an exception logged by DownloadAndPlayAsync.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private readonly object sync = new object();

    /// <summary>
    /// Decoded effects keyed by file path; entries are never removed, so each file is read from
    /// disk once per player.
    /// </summary>
    private readonly Dictionary<string, SoundEffect> soundCache = new Dictionary<string, SoundEffect>();

    /// <summary>
    /// Every instance started by PlaySoundCore; stopped ones are disposed and removed lazily on the
    /// next play, not when they finish.
    /// </summary>
    private readonly List<SoundEffectInstance> activeSounds = new List<SoundEffectInstance>();

    /// <summary>
    /// Last instance started on each channel number; a new sound on the same channel stops the
    /// previous one.
    /// </summary>
    private readonly Dictionary<int, SoundEffectInstance> channelSounds = new Dictionary<int, SoundEffectInstance>();

    private StreamingMusicTrack currentTrack;

    private string currentPath;

    /// <summary>
    /// A download captures this value when requested and compares it again before starting, so only
    /// the most recent request can play.
    /// </summary>
    private int generation;

    private float musicVolume = 0.6f;

    private bool muted;

    private float sfxVolume = 0.9f;

    /// <summary>
    /// Muting leaves the stored volumes untouched, so unmuting restores them.
    /// </summary>
    private float EffectiveMusicVolume => muted ? 0f : musicVolume;

    private float EffectiveSfxVolume => muted ? 0f : sfxVolume;

    public void PlayMusic(string path, bool loop = true)
    {
        lock (sync)
        {
            // A repeat request for the running track returns without restarting it or bumping
            // generation; a same-path track whose decode loop has finished is started again.
            if (currentPath == path)
            {
                StreamingMusicTrack track = currentTrack;
                if (track != null && track.IsRunning)
                {
                    return;
                }
            }
            // Invalidates any download still in flight so it cannot replace this local track when
            // it completes.
            generation++;
            // The file is opened inside StartTrack after the old track is disposed, so an open
            // failure is caught and logged there.
            StartTrack(() => File.OpenRead(path), path, loop, 0.0);
        }
    }

    public void PlayRemoteMusic(string url, double startOffset = 0.0, bool loop = false)
    {
        int requestGeneration;
        lock (sync)
        {
            // Only a looping request for the running URL is ignored; a non-looping request for the
            // same URL downloads again and restarts, for example at a new offset.
            if (loop && currentPath == url)
            {
                StreamingMusicTrack track = currentTrack;
                if (track != null && track.IsRunning)
                {
                    return;
                }
            }
            // Captured inside the lock so the download task can later tell whether a newer request
            // superseded it.
            requestGeneration = ++generation;
        }
        Task.Run(() => DownloadAndPlayAsync(url, startOffset, loop, requestGeneration));
    }

    private async Task DownloadAndPlayAsync(string url, double startOffset, bool loop, int requestGeneration)
    {
        try
        {
            // Times the download so a positive start offset can be advanced by the time it took.
            Stopwatch stopwatch = Stopwatch.StartNew();
            using HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            MemoryStream buffer = new MemoryStream();
            await using (Stream stream = await response.Content.ReadAsStreamAsync())
            {
                byte[] chunk = new byte[65536];
                int read;
                while ((read = await stream.ReadAsync(chunk)) > 0)
                {
                    // Checked before writing, so the buffer never exceeds MaxDownloadBytes and the
                    // rest of the response is not read.
                    if (buffer.Length + read > MaxDownloadBytes)
                    {
                        break;
                    }
                    buffer.Write(chunk, 0, read);
                }
            }
            // Rewinds so the decoder reads from the first byte.
            buffer.Position = 0;
            lock (sync)
            {
                // A play or stop request made during the download changed generation, so this
                // result is dropped.
                if (requestGeneration != generation)
                {
                    return;
                }
                // Download time is added only to a positive offset: offset 12.0 with a 1.5-second
                // download starts at 13.5 seconds, while offset 0 stays 0.
                StartTrack(() => buffer, url, loop, startOffset + (startOffset > 0.0 ? stopwatch.Elapsed.TotalSeconds : 0.0));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[audio] 스트리밍 실패: " + ex.Message);
        }
    }

    private void StartTrack(Func<Stream> openStream, string path, bool loop, double startSeconds)
    {
        // The previous track is stopped first, so after a failed open nothing is playing and
        // currentPath is null.
        StopCurrentTrack();
        try
        {
            currentTrack = new StreamingMusicTrack(openStream(), loop, EffectiveMusicVolume, startSeconds);
            // Set only after the track is constructed, so a failed open leaves no path that would
            // make a later same-path request return early.
            currentPath = path;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[audio] BGM 열기 실패(" + Path.GetFileName(path) + "): " + ex.Message);
            StopCurrentTrack();
        }
    }

    public void StopMusic()
    {
        lock (sync)
        {
            // Bumping generation also stops a pending download from starting once it arrives.
            generation++;
            StopCurrentTrack();
        }
    }

    private void StopCurrentTrack()
    {
        // Dispose waits briefly for the decode thread and also disposes the stream the track was
        // given.
        currentTrack?.Dispose();
        currentTrack = null;
        currentPath = null;
    }

    public void SetMusicVolume(float volume)
    {
        lock (sync)
        {
            // Out-of-range values are clamped, e.g. 1.4 becomes 1 and -0.2 becomes 0, then applied
            // to the running track at once.
            musicVolume = Math.Clamp(volume, 0f, 1f);
            currentTrack?.SetVolume(EffectiveMusicVolume);
        }
    }

    public void SetMuted(bool value)
    {
        lock (sync)
        {
            if (muted == value)
            {
                return;
            }
            muted = value;
            currentTrack?.SetVolume(EffectiveMusicVolume);
        }
    }

    public void PlaySound(string path)
    {
        PlaySoundCore(path, null);
    }

    public void PlaySoundOnChannel(string path, int channel)
    {
        PlaySoundCore(path, channel);
    }

    private void PlaySoundCore(string path, int? channel)
    {
        try
        {
            SoundEffect effect;
            lock (sync)
            {
                // Loading under the lock keeps two threads from decoding the same path twice; a
                // missing or undecodable file throws and is swallowed by the outer catch, so
                // nothing plays.
                if (!soundCache.TryGetValue(path, out effect))
                {
                    using FileStream stream = File.OpenRead(path);
                    effect = SoundEffect.FromStream(stream);
                    soundCache[path] = effect;
                }
            }
            // Each play gets its own instance, so the same effect can overlap itself.
            SoundEffectInstance instance = effect.CreateInstance();
            // Volume is read once here, so later changes to the effects volume or mute do not
            // reach sounds already playing.
            instance.Volume = EffectiveSfxVolume;
            lock (sync)
            {
                // Walks backwards so RemoveAt does not skip the element shifted into the freed
                // slot.
                for (int i = activeSounds.Count - 1; i >= 0; i--)
                {
                    if (activeSounds[i].State == SoundState.Stopped)
                    {
                        activeSounds[i].Dispose();
                        activeSounds.RemoveAt(i);
                    }
                }
                if (channel.HasValue)
                {
                    int channelId = channel.Value;
                    if (channelSounds.TryGetValue(channelId, out SoundEffectInstance previous))
                    {
                        try
                        {
                            // Any exception from stopping, for example on an instance the sweep
                            // above already disposed, is ignored.
                            previous.Stop();
                        }
                        catch
                        {
                        }
                    }
                    channelSounds[channelId] = instance;
                }
                activeSounds.Add(instance);
            }
            // Playback starts outside the lock, after the instance is registered.
            instance.Play();
        }
        catch
        {
        }
    }

    public void SetSfxVolume(float volume)
    {
        // Not taken under the lock and not applied to playing sounds; only effects started later
        // use it.
        sfxVolume = Math.Clamp(volume, 0f, 1f);
    }

    /// <summary>
    /// Owns one decoder, output instance and decode thread for a single track; constructing it
    /// starts playback and Dispose tears all of it down.
    /// </summary>
    private sealed class StreamingMusicTrack : IDisposable
    {
        private readonly Stream source;

        private readonly MpegFile decoder;

        private readonly DynamicSoundEffectInstance output;

        private readonly Thread decodeThread;

        private readonly bool loop;

        /// <summary>
        /// Volatile because the decode thread and the owning thread both read and write it; it
        /// serves as both the stop signal and the running flag.
        /// </summary>
        private volatile bool finished;

        public bool IsRunning => !finished;

        public StreamingMusicTrack(Stream stream, bool loop, float volume, double startSeconds)
        {
            source = stream;
            try
            {
                decoder = new MpegFile(stream);
                // Seeks only when the offset lies inside a known, nonzero duration; otherwise
                // playback starts at the beginning.
                if (startSeconds > 0.0 && decoder.Duration > TimeSpan.Zero && startSeconds < decoder.Duration.TotalSeconds)
                {
                    decoder.Time = TimeSpan.FromSeconds(startSeconds);
                }
                // Sample rate is clamped to 8000..48000, the range DynamicSoundEffectInstance
                // accepts.
                output = new DynamicSoundEffectInstance(Math.Clamp(decoder.SampleRate, 8000, 48000), (decoder.Channels >= 2) ? AudioChannels.Stereo : AudioChannels.Mono)
                {
                    Volume = volume
                };
            }
            catch
            {
                // The stream is disposed here only on failure; on success the track owns it until
                // Dispose.
                stream.Dispose();
                throw;
            }
            this.loop = loop;
            // Output starts before any buffer is queued; the decode thread fills it.
            output.Play();
            // A background thread does not keep the process alive at exit.
            decodeThread = new Thread(DecodeLoop)
            {
                IsBackground = true,
                Name = "MacBgm"
            };
            decodeThread.Start();
        }

        private void DecodeLoop()
        {
            int channels = ((decoder.Channels >= 2) ? 2 : 1);
            // 4096 samples per channel, interleaved; the PCM array holds two bytes per sample.
            float[] samples = new float[4096 * channels];
            byte[] pcm = new byte[samples.Length * 2];
            try
            {
                while (!finished)
                {
                    // Keeps at most three buffers queued, sleeping 15 ms while full, which bounds
                    // both latency and memory.
                    if (output.PendingBufferCount >= 3)
                    {
                        Thread.Sleep(15);
                        continue;
                    }
                    int count = decoder.ReadSamples(samples, 0, samples.Length);
                    // At end of data a looping track rewinds to zero; otherwise the loop ends and
                    // finished is set.
                    if (count <= 0)
                    {
                        if (loop)
                        {
                            decoder.Time = TimeSpan.Zero;
                            continue;
                        }
                        break;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        // Converts each float to 16-bit little-endian PCM, clamping beyond ±1: 0.5
                        // gives 16383, stored as bytes 0xFF then 0x3F.
                        short value = (short)Math.Clamp((int)(samples[i] * 32767f), -32768, 32767);
                        pcm[i * 2] = (byte)value;
                        pcm[i * 2 + 1] = (byte)(value >> 8);
                    }
                    // count is in samples, so the byte length is twice it.
                    output.SubmitBuffer(pcm, 0, count * 2);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("[audio] BGM 디코드 중단: " + ex.Message);
            }
            finally
            {
                // Set on every exit path, so IsRunning turns false after end of data, a decode
                // error or disposal.
                finished = true;
            }
        }

        public void SetVolume(float volume)
        {
            try
            {
                output.Volume = volume;
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Signals the decode loop, waits up to 200 ms for it, then disposes output, decoder
            // and stream in that order; each step swallows its own failure so the rest still run.
            finished = true;
            try
            {
                decodeThread.Join(200);
            }
            catch
            {
            }
            try
            {
                output.Stop();
                output.Dispose();
            }
            catch
            {
            }
            try
            {
                decoder.Dispose();
            }
            catch
            {
            }
            try
            {
                source.Dispose();
            }
            catch
            {
            }
        }
    }
}
