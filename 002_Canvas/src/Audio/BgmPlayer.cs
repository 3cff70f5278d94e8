/*
 * Plays background music and sound effects with separate volumes and a shared mute. Music comes
 * from a local file or from an HTTP body that is first buffered in memory, and an MP3 decoder
 * thread inside MusicTrack feeds PCM buffers to a dynamic output instance. All state is guarded by
 * one lock. A generation counter is bumped by every play or stop request, so a download that
 * finishes after a newer request is discarded instead of replacing the newer track. Sound effects
 * are decoded once per path and cached; each play gets a fresh instance that is pruned once it has
 * stopped.
 */
using System.Diagnostics;
using System.Net.Http;
using App.Region;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using NLayer;

namespace Audio;

/// <summary>
/// 배경 음악(파일 또는 HTTP 스트림)과 효과음 재생. 음악/효과음 볼륨과 음소거를 관리한다.
/// </summary>
public sealed class BgmPlayer : ILogger
{
	/// <summary>
	/// Single lock for the cache, instance lists, current track and generation counter. The
	/// background download task and public callers both use it.
	/// </summary>
	private readonly object gate = new object();
	private float musicVolume = 0.6f, sfxVolume = 0.9f;
	private static readonly System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
	private readonly Dictionary<string, SoundEffect> sounds = new Dictionary<string, SoundEffect>();
	private readonly List<SoundEffectInstance> instances = new List<SoundEffectInstance>();
	/// <summary>
	/// Maps a slot number to the latest effect instance started in it, so a new play in the same
	/// slot can stop the previous one.
	/// </summary>
	private readonly Dictionary<int, SoundEffectInstance> slots = new Dictionary<int, SoundEffectInstance>();
	private MusicTrack track;
	private string trackPath;
	/// <summary>
	/// Incremented by Write, WriteTimed and Flush. A pending download records its value and only
	/// opens its track if no later request has changed it.
	/// </summary>
	private int generation;
	private bool muted;

	const int MaxStreamBytes = 64 * 1024 * 1024;

	/// <summary>
	/// Mute forces both effective volumes to 0 without touching the stored levels, so unmuting
	/// restores them.
	/// </summary>
	private float EffectiveSfxVolume => muted ? 0f : sfxVolume;
	private float EffectiveMusicVolume => muted ? 0f : musicVolume;

	/// <summary>파일 경로의 BGM을 재생한다. 같은 곡이 재생 중이면 그대로 둔다.</summary>
	public void Write(string path, bool loop = true)
	{
		lock (gate)
		{
			// Skips restarting only while the same path is still decoding. Once a non-looping
			// track has ended, IsRunning is false and the same path plays again from the start.
			if (trackPath == path && track != null && track.IsRunning) return;
			// Bumping the generation makes any in-flight WriteTimed download drop its result
			// rather than override this file.
			generation++;
			Open(() => File.OpenRead(path), path, loop);
		}
	}

	/// <summary>HTTP로 받은 BGM을 메모리에 모은 뒤 재생한다. 받는 동안 다른 곡이 요청되면 버린다.</summary>
	public void WriteTimed(string url, double startSeconds = 0, bool loop = false)
	{
		int requestGeneration;
		lock (gate)
		{
			// The same-URL shortcut applies only to looping requests. A non-looping request always
			// restarts, which lets a timed start position be re-applied.
			if (loop && trackPath == url && track != null && track.IsRunning) return;
			requestGeneration = ++generation;
		}
		// The download runs off the caller's thread. Only the final Open happens under the lock,
		// so a slow server never blocks other audio calls.
		Task.Run(async () =>
		{
			try
			{
				var clock = Stopwatch.StartNew();
				using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
				response.EnsureSuccessStatusCode();
				var memory = new MemoryStream();
				await using (var body = await response.Content.ReadAsStreamAsync())
				{
					var buffer = new byte[65536];
					int read;
					while ((read = await body.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
					{
						// Reading stops before a chunk would push the buffer past MaxStreamBytes.
						// Playback then uses at most 64 MiB of the body.
						if (memory.Length + read > MaxStreamBytes) break;
						memory.Write(buffer, 0, read);
					}
				}
				// Rewinds the buffered body so the decoder reads it from the first byte.
				memory.Position = 0;
				lock (gate)
				{
					if (requestGeneration != generation) return;
					// When a start offset is given, the download time is added to it so playback
					// lands where a running clock would be. For example, a start of 10 s with a
					// 1.5 s download opens at 11.5 s.
					Open(() => memory, url, loop, startSeconds + (startSeconds > 0 ? clock.Elapsed.TotalSeconds : 0));
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("[audio] 스트리밍 실패: " + ex.Message);
			}
		});
	}

	/// <summary>
	/// Must be called with the lock held. The stream factory runs inside the try, so a missing file
	/// or a bad header is logged and leaves no current track.
	/// </summary>
	private void Open(Func<Stream> openStream, string path, bool loop, double startSeconds = 0)
	{
		StopTrack();
		try
		{
			track = new MusicTrack(openStream(), loop, EffectiveMusicVolume, startSeconds);
			trackPath = path;
		}
		catch (Exception ex)
		{
			Console.WriteLine($"[audio] BGM 열기 실패({Path.GetFileName(path)}): {ex.Message}");
			// Clears track and trackPath again, so a failed open never leaves a stale path that
			// would block a later retry.
			StopTrack();
		}
	}

	/// <summary>BGM을 멈춘다.</summary>
	public void Flush()
	{
		lock (gate)
		{
			// Also invalidates any pending download, so a stream that finishes after Flush stays
			// silent.
			generation++;
			StopTrack();
		}
	}

	private void StopTrack()
	{
		track?.Dispose();
		track = null;
		trackPath = null;
	}

	public void WriteNumber(float volume)
	{
		lock (gate)
		{
			// Out-of-range input is clamped, e.g. 1.4 becomes 1.0. The effective value is pushed
			// to the running track, so a muted track stays silent.
			musicVolume = Math.Clamp(volume, 0f, 1f);
			var current = track;
			if (current == null) return;
			current.SetVolume(EffectiveMusicVolume);
		}
	}

	public void SetVerbose(bool value)
	{
		lock (gate)
		{
			// Returns early when the state is unchanged. Only the music volume is re-applied;
			// effects pick up the mute the next time one is created.
			if (muted == value) return;
			muted = value;
			var current = track;
			if (current == null) return;
			current.SetVolume(EffectiveMusicVolume);
		}
	}

	void ILogger.A(bool muted) => SetVerbose(muted);

	public void WriteLine(string path) => PlaySfx(path, null as int?);

	public void WriteLevel(string path, int slot) => PlaySfx(path, slot);

	/// <summary>
	/// Failures while loading or playing are swallowed, so a missing or undecodable file is simply
	/// silent.
	/// </summary>
	private void PlaySfx(string path, int? slot)
	{
		try
		{
			SoundEffect sound;
			lock (gate)
			{
				// Decoding happens once per path under the lock. Later calls reuse the cached
				// SoundEffect and only create a new instance.
				if (!sounds.TryGetValue(path, out sound))
				{
					using var stream = File.OpenRead(path);
					sound = SoundEffect.FromStream(stream);
					sounds[path] = sound;
				}
			}
			var fx = sound.CreateInstance();
			fx.Volume = EffectiveSfxVolume;
			lock (gate)
			{
				// Walks backwards so RemoveAt does not shift the entries still to be checked.
				// Stopped instances are disposed here rather than when they finish.
				for (int i = instances.Count - 1; i >= 0; i--)
				{
					if (instances[i].State == SoundState.Stopped)
					{
						instances[i].Dispose();
						instances.RemoveAt(i);
					}
				}
				if (slot is int n)
				{
					// Stopping the old instance lets only the newest effect in a slot be heard.
					// The old instance stays in the list until this pruning finds it stopped.
					if (slots.TryGetValue(n, out var old))
					{
						try { old.Stop(); } catch { }
					}

					slots[n] = fx;
				}
				instances.Add(fx);
			}
			fx.Play();
		}
		catch { }
	}

	public void WriteSample(float volume) => sfxVolume = Math.Clamp(volume, 0f, 1f);

	/// <summary>
	/// Owns the input stream, decoder, output instance and decode thread for one track. Disposing
	/// it releases all four.
	/// </summary>
	private sealed class MusicTrack : IDisposable
	{
		private readonly Stream stream;
		private readonly MpegFile decoder;
		private readonly DynamicSoundEffectInstance output;
		private readonly Thread thread;
		private readonly bool loop;
		private volatile bool stopped;
		public bool IsRunning => !stopped;

		public MusicTrack(Stream stream, bool loop, float volume, double startSeconds)
		{
			this.stream = stream;
			try
			{
				decoder = new MpegFile(stream);
				// The seek is skipped when the duration is unknown or the offset is past the end,
				// so such a track starts at zero.
				if (startSeconds > 0 && decoder.Duration > TimeSpan.Zero)
				{
					if (startSeconds < decoder.Duration.TotalSeconds) decoder.Time = TimeSpan.FromSeconds(startSeconds);
				}

				// The rate is clamped to 8000–48000 before the output is created, and two or more
				// decoder channels map to stereo output.
				output = new DynamicSoundEffectInstance(Math.Clamp(decoder.SampleRate, 8000, 48000),
					decoder.Channels >= 2 ? AudioChannels.Stereo : AudioChannels.Mono);
				output.Volume = volume;
			}
			catch
			{
				// On a construction failure the stream is disposed here, because the caller never
				// receives an object that could dispose it.
				stream.Dispose();
				throw;
			}
			this.loop = loop;
			output.Play();
			thread = new Thread(DecodeLoop) { IsBackground = true, Name = "MacBgm" };
			thread.Start();
		}

		private void DecodeLoop()
		{
			var decoder = this.decoder;
			int overlap = decoder.Channels >= 2 ? 2 : 1;
			// Holds 4096 frames of interleaved floats. The byte buffer is twice that size because
			// each sample becomes two bytes of 16-bit PCM.
			var buffer = new float[4096 * overlap];
			var pcm = new byte[buffer.Length * 2];
			try
			{
				while (!stopped)
				{
					// Keeps at most three buffers queued, polling every 15 ms. This limits latency
					// and memory while the output drains.
					if (output.PendingBufferCount >= 3)
					{
						Thread.Sleep(15);
						continue;
					}

					int samples = decoder.ReadSamples(buffer, 0, buffer.Length); // float[], 오프셋, 개수(인터리브)
					if (samples <= 0)
					{
						// For a looping track, reaching the end rewinds the decoder and reads
						// again. Otherwise the loop exits and IsRunning becomes false.
						if (loop) decoder.Time = TimeSpan.Zero; else break; // 루프 or 종료
						continue;
					}

					for (int i = 0; i < samples; i++)
					{
						// Scales to signed 16-bit and writes low byte first. For example, 0.5
						// gives 16383 (0x3FFF), stored as 0xFF then 0x3F; values beyond ±1 are
						// clamped.
						short s = (short)Math.Clamp((int)(buffer[i] * 32767f), -32768, 32767);
						pcm[i * 2] = (byte)s;
						pcm[i * 2 + 1] = (byte)(s >> 8);
					}

					output.SubmitBuffer(pcm, 0, samples * 2);
				}
			}
			catch (ObjectDisposedException) { }
			catch (Exception ex)
			{
				Console.WriteLine($"[audio] BGM 디코드 중단: {ex.Message}");
			}
			finally
			{
				// Runs on every exit path, including errors, so callers see the track as no longer
				// running.
				stopped = true;
			}
		}

		public void SetVolume(float v)
		{
			try { output.Volume = v; } catch { }
		}

		public void Dispose()
		{
			// Sets the flag first so the decode loop leaves. It then waits up to 200 ms for the
			// thread before the output, decoder and stream are torn down.
			stopped = true;
			try { thread.Join(200); } catch { }
			try { output.Stop(); output.Dispose(); } catch { }
			try { decoder.Dispose(); } catch { }
			try { stream.Dispose(); } catch { }
		}
	}
}
