/*
 * Brings a local resource folder in line with a remote JSON manifest by downloading only files
 * that are absent or whose MD5 differs, then marks the install complete. UpdateAsync drives the
 * steps in order: migrate the old folder, load the hash cache, fetch the manifest, choose mirrors
 * by country, compute the pending list, download in parallel, prune the cache, save it and write
 * the done marker. Each download picks a mirror from a hash of its path, falls back to the
 * manifest's base URL after failures or a 404, and checks the body's MD5. Local hashes are kept in
 * a cache keyed by path and stamped with length and write time, so unchanged files are not
 * rehashed.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;     // MD5 (매니페스트 해시 검증)
using System.Text.Json;
using App.Region;

namespace Apartments.Models;

/// <summary>
/// Street 게임 리소스 — 최신 매니페스트를 받아 없거나 바뀐 파일만 받는다.
/// 로컬 파일 해시는 (경로, 길이, 수정시각)과 함께 street.cache.json에 캐시한다.
/// </summary>
public sealed class ContentUpdater
{
    /// <summary>매니페스트 주소를 주지 않았을 때 쓰는 기본 주소.</summary>
    public const string DefaultManifestUrl = "https://content.example/update/manifest.json";

    /// <summary>
    /// Progress counters are updated with Interlocked from concurrent download tasks, so readers on
    /// other threads see running totals; BytesDownloaded can briefly include bytes that a failed
    /// attempt later subtracts.
    /// </summary>
    public long BytesDownloaded;
    public long BytesTotal;
    public int FilesDone;
    public int FilesSkipped;
    public volatile bool IsPaused;
    public volatile bool IsStopRequested;
    /// <summary>
    /// Optional callback given the total pending bytes before any download starts; returning false
    /// ends UpdateAsync without downloading or writing the done marker.
    /// </summary>
    public Func<long, Task<bool>>? ContinueCheck;
    public volatile bool IsVerified;
    public long ResumeOffset;
    public int MissingCount;
    public volatile string CountryCode = "";

    private readonly string _manifestUrl;
    private readonly string _baseDir;
    private readonly string _cachePath;         // street.cache.json
    private readonly int _parallel;
    private static readonly HttpClient _http;
    private static readonly TimeSpan _requestTimeout = TimeSpan.FromSeconds(30);
    private const int MaxMirrorFailures = 8;              // 이만큼 실패한 미러는 더 고르지 않는다
    private const int CopyBufferBytes = 81920;            // 다운로드 복사 버퍼

    // ───── 미러 풀/부하 분산 ─────
    // 항목별로 경로 해시로 미러를 배정(부하 분배) + 실패 시 다른 미러 또는 기본 주소로 폴백.
    private string[] _mirrors = Array.Empty<string>();           // 국가에 맞는 미러 주소
    /// <summary>
    /// Failure counts live only for one update, because RefreshMirrorsAsync clears them; a mirror
    /// that reaches MaxMirrorFailures is skipped by PickMirror.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _mirrorFail =     // 미러별 실패 횟수
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, int> _realityFreq =     // 미러별 설치 성공 횟수
        new(StringComparer.Ordinal);
    // 해시 캐시: 같은 파일을 매번 해싱하지 않도록 (경로, 길이, 수정시각) → 해시를
    // 보관한다 — 파일이 바뀌면 길이·수정시각이 달라지므로 다시 계산한다.
    private ConcurrentDictionary<string, StampedFileEntry> _hashCache =
        new(StringComparer.OrdinalIgnoreCase);
    private string _manifestStamp = "";                          // 캐시 파일에서 읽은 매니페스트 스탬프
    /// <summary>
    /// Holds the paths whose download is in progress; entries are added and removed around each
    /// DownloadOneAsync call.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _inflight =    // 받는 중인 경로
        new(StringComparer.OrdinalIgnoreCase);
    public readonly ConcurrentDictionary<string, byte> ReusedPaths =     // 검증값과 달라도 두 번 같은 몸체가 와서 채택한 경로
        new(StringComparer.OrdinalIgnoreCase);
    private readonly string _doneMarker;                        // 완료 표시

    private readonly object _cacheLock = new();                 // 캐시 파일 쓰기 직렬화
    /// <summary>
    /// Starts with a NUL character, so it can never equal a lowercase hex MD5 string and safely
    /// signals a 404 through the same string return.
    /// </summary>
    private const string MissingMarker = "\0missing";           // 서버가 이 파일을 404로 돌려줌

    public ContentUpdater(string baseDir, string? manifestUrl = null, int parallel = 4)
    {
        _baseDir = baseDir;
        _manifestUrl = manifestUrl ?? DefaultManifestUrl;
        _cachePath = Path.Combine(baseDir, "street.cache.json");
        _doneMarker = Path.Combine(baseDir, "street.done");
        // A parallel value of zero or below is raised to 1 so the download semaphore always admits
        // at least one task.
        _parallel = Math.Max(1, parallel);
    }

    /// <summary>국가코드로 고른 미러 주소 목록. 비면 기본 주소.</summary>
    public IReadOnlyList<string> MirrorUrls => _mirrors;

    /// <summary>
    /// 매니페스트의 미러 목록에서 현재 국가에 맞는 것('*' 포함)만 고른다.
    /// </summary>
    private async Task RefreshMirrorsAsync(UpdateManifest manifest, CancellationToken ct)
    {
        // Resetting first means a manifest without mirrors leaves an empty list, and PickMirror
        // then always returns the base URL.
        _mirrors = Array.Empty<string>();
        _mirrorFail.Clear();
        var entries = manifest.Mirrors;
        if (entries == null || entries.Count == 0) return;            // 미러 없음 → 기본 주소
        // A "*" entry matches any country, including an unresolved one; when the country comes
        // back empty, only "*" entries can match.
        var country = await RegionDetector.ResolveCountryAsync(_http, ct);
        var list = new List<string>();
        foreach (var entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry.BaseUrl)) continue;
            bool match = false;
            foreach (var code in entry.Countries) if (code == "*" || (country.Length > 0 && string.Equals(code, country, StringComparison.OrdinalIgnoreCase))) { match = true; break; }
            if (!match) continue;
            var addr = entry.BaseUrl.Trim();
            // The trailing slash is needed because download URLs are built by plain concatenation
            // of the mirror and the file path; the Contains check removes duplicates after this
            // normalisation.
            if (!addr.EndsWith("/")) addr += "/";
            if (!list.Contains(addr)) list.Add(addr);
        }
        _mirrors = list.ToArray();
        Console.WriteLine(_mirrors.Length == 0 ? "[street] 미러 없음(국가 " + (country.Length == 0 ? "?" : country) + ") — 기본 " + manifest.BaseUrl : $"[street] 미러 {_mirrors.Length}개(국가 {country}): {string.Join(" ", _mirrors)}");
    }

    /// <summary>경로 해시로 미러를 고른다. 3회차부터는 한 칸 옆 미러, 4회차 이상이거나 강제면 기본 주소.</summary>
    private string PickMirror(string path, int attempt, string fallbackUrl, bool forceFallback)
    {
        string[] mirrors = _mirrors;
        // Example with three mirrors and PathHash % 3 == 2: attempts 1 and 2 use mirror 2, attempt
        // 3 shifts to mirror 0, and attempt 4 or later returns the fallback URL. The loop then
        // walks forward past mirrors that have reached the failure limit, and returns the fallback
        // if every mirror has.
        if (forceFallback || mirrors.Length == 0 || attempt >= 4) return fallbackUrl;
        int start = (int)(PathHash(path) % (uint)mirrors.Length);
        int shift = attempt > 2 ? 1 : 0;
        for (int i = 0; i < mirrors.Length; i++)
        {
            string candidate = mirrors[(start + shift + i) % mirrors.Length];
            if (!_mirrorFail.TryGetValue(candidate, out int fails) || fails < MaxMirrorFailures) return candidate;
        }
        return fallbackUrl;
    }

    private void RecordMirrorFailure(string mirror, string fallbackUrl)
    {
        // Failures of the base URL are not counted, so it can never be excluded.
        if (mirror == fallbackUrl) return;
        int fails = _mirrorFail.AddOrUpdate(mirror, 1, (key, old) => old + 1);
        // Testing for equality rather than greater-or-equal prints the exclusion message only
        // once, on the exact failure that crosses the limit.
        if (fails == MaxMirrorFailures) Console.WriteLine($"[street] 미러 제외(실패 {fails}회): {mirror}");
    }

    /// <summary>FNV-1a 32비트.</summary>
    private static uint PathHash(string text)
    {
        // Standard FNV-1a offset basis and prime; each UTF-16 char is XORed in whole, so the same
        // path string always maps to the same mirror.
        uint hash = 2166136261u;
        foreach (char ch in text)
        {
            hash ^= ch;
            hash *= 16777619u;
        }
        return hash;
    }

    /// <summary>
    /// 캐시 파일에서 해시 캐시와 매니페스트 스탬프를 읽는다.
    /// </summary>
    private void LoadCache()
    {
        try
        {
            if (!File.Exists(_cachePath)) return;
            using var fs = File.OpenRead(_cachePath);
            var doc = JsonSerializer.Deserialize(fs, ManifestJsonContext.Default.ManifestInfo);
            if (doc?.Files != null)
            {
                // Keys are compared case-insensitively to match how paths are looked up elsewhere;
                // duplicate paths in the file make ToDictionary throw, which the catch turns into
                // an empty cache.
                _hashCache = new ConcurrentDictionary<string, StampedFileEntry>(doc.Files.ToDictionary(e => e.Path, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            }
            _manifestStamp = doc?.ManifestStamp ?? "";
        }
        catch
        {
            // 읽기 실패 → 빈 캐시로 시작
            _hashCache = new ConcurrentDictionary<string, StampedFileEntry>(StringComparer.OrdinalIgnoreCase);
            _manifestStamp = "";
        }
    }

    private void SaveCache()
    {
        FlushCache();
    }

    /// <summary>해시 캐시와 매니페스트 스탬프를 함께 저장.</summary>
    private void FlushCache()
    {
        // The lock is needed because DownloadOneAsync calls FlushCache every 64 files from
        // parallel tasks, and two writers would collide on the same .tmp file.
        lock (_cacheLock)
        {
            try
            {
                var doc = new ManifestIndex();
                doc.Files = _hashCache.Values.ToList();
                doc.ManifestStamp = _manifestStamp;
                // The cache is written to a side file first, so a crash during serialisation
                // leaves the previous cache file untouched.
                var tmp = _cachePath + ".tmp";
                using (var fs = File.Create(tmp)) JsonSerializer.Serialize(fs, doc, ManifestJsonContext.Default.ManifestInfo);
                if (File.Exists(_cachePath)) File.Delete(_cachePath);
                File.Move(tmp, _cachePath);
            }
            catch { /* 캐시는 최적화 — 실패해도 설치에 영향 없음 */ }
        }
    }

    /// <summary>레거시 이름(Online) 디렉토리를 현재 이름(Street)으로 옮긴다.</summary>
    private void MigrateFromOnline()
    {
        try
        {
            var old = Path.Combine(_baseDir, "Online");
            if (!Directory.Exists(old)) return;
            // When both folders exist, the current one wins and the legacy one is deleted without
            // touching the cache.
            if (Directory.Exists(StreetDirectory()))
            {
                // 양쪽 다 존재 — 현재 이름 쪽을 유지하고 레거시 폴더는 삭제.
                try { Directory.Delete(old, recursive: true); } catch { }
                return;
            }
            Directory.Move(old, StreetDirectory());
            // 캐시 키도 갱신(Online/… → Street/…).
            if (File.Exists(_cachePath))
            {
                try
                {
                    var doc = JsonSerializer.Deserialize(File.ReadAllText(_cachePath), ManifestJsonContext.Default.ManifestInfo);
                    if (doc?.Files != null)
                    {
                        // Only keys under "Online/" are rewritten; clearing the stamp marks the
                        // rewritten cache as not tied to any manifest. If the rewrite fails, the
                        // cache file is deleted so stale keys are not loaded.
                        foreach (var e in doc.Files) if (e.Path.StartsWith("Online/", StringComparison.OrdinalIgnoreCase)) e.Path = "Street/" + e.Path.Substring("Online/".Length);
                        doc.ManifestStamp = "";
                        File.WriteAllText(_cachePath, JsonSerializer.Serialize(doc, ManifestJsonContext.Default.ManifestInfo));
                    }
                }
                catch { try { File.Delete(_cachePath); } catch { } }
            }
        }
        catch { }
    }

    /// <summary>Street 리소스 디렉토리.</summary>
    public string StreetDirectory() => Path.Combine(_baseDir, "Street");

    /// <summary>Street가 이미 설치되어 있나?</summary>
    public bool IsInstalled() => File.Exists(_doneMarker) && Directory.Exists(StreetDirectory());

    /// <summary>최신 매니페스트를 받아 없거나 바뀐 파일만 받는다(Street 리소스).</summary>
    public async Task UpdateAsync(CancellationToken ct = default)
    {
        // BytesTotal is not reset here and is set only after the pending list is known.
        FilesDone = 0;
        FilesSkipped = 0;
        MissingCount = 0;
        BytesDownloaded = 0;
        try {
        Directory.CreateDirectory(_baseDir);
        Console.WriteLine("[street] Street 리소스 업데이트 — 매니페스트 확인 중 …  " + _baseDir);
        // Migration must run before LoadCache so the cache is read with its keys already renamed
        // to the Street folder.
        MigrateFromOnline();
        LoadCache();

        var mf = await FetchManifestAsync(ct);
        // A failed manifest fetch ends the update quietly, with no marker written and no exception
        // raised.
        if (mf == null) return;
        await RefreshMirrorsAsync(mf, ct);
        var pending = await Task.Run(() => ComputePending(mf, ct), ct);
        Console.WriteLine(pending.Count == 0 ? "[street] 로컬과 동일 — 받을 파일 없음" : $"[street] 새로 받을 파일 {pending.Count}개 (전체 {mf.Files.Count})");
        BytesTotal = pending.Sum(f => f.Size);
        if (pending.Count > 0 && ContinueCheck != null && !await ContinueCheck(BytesTotal)) return;

        await DownloadAllAsync(pending, mf.BaseUrl, ct);
        // Pruning happens before SaveCache so entries for paths that left the manifest are not
        // written back.
        RemoveOrphans(mf);                                  // 매니페스트에서 사라진 항목 제거
        SaveCache();
        // The marker is written last, so IsInstalled becomes true only after every pending file
        // was handled without an exception.
        File.WriteAllText(_doneMarker, DateTime.UtcNow.ToString("o"));
        Console.WriteLine($"[street] 완료 — {FilesDone}개 처리, {MissingCount}개 건너뜀(404)");
        IsStopRequested = true;
        } finally { IsPaused = true; }
    }

    /// <summary>로컬에 없거나 해시가 다른 항목만 — 검증값과 달라도 이 검증값에 대해 채택된 몸체면 건너뜀.</summary>
    private List<ManifestFile> ComputePending(UpdateManifest mf, CancellationToken ct)
    {
        var pending = new List<ManifestFile>();
        foreach (var f in mf.Files)
        {
            ct.ThrowIfCancellationRequested();
            string lp = LocalPath(f.Path);
            // A missing file is always pending and is never hashed.
            if (!File.Exists(lp)) { pending.Add(f); continue; }
            string localHash = CachedHash(f.Path, lp);
            if (string.Equals(localHash, f.Hash, StringComparison.OrdinalIgnoreCase)) continue;
            // A file whose hash differs from the manifest is still skipped when its cache entry
            // records a body accepted for exactly this manifest hash and the on-disk hash still
            // equals that accepted hash. CachedHash replaces the entry without AcceptedFor when
            // the file's length or write time changes, so an edited file loses that acceptance.
            if (!_hashCache.TryGetValue(f.Path, out var cached) || !string.Equals(cached.AcceptedFor, f.Hash, StringComparison.OrdinalIgnoreCase) || !string.Equals(cached.Hash, localHash, StringComparison.OrdinalIgnoreCase)) pending.Add(f);
        }
        return pending;
    }

    /// <summary>동시에 최대 _parallel개씩 받는다.</summary>
    private async Task DownloadAllAsync(List<ManifestFile> files, string baseUrl, CancellationToken ct)
    {
        using var gate = new SemaphoreSlim(_parallel);
        // Every task is created at once and waits on the semaphore, so at most _parallel downloads
        // run together. WhenAll surfaces a failure only after all tasks finish.
        await Task.WhenAll(files.Select(async f =>
        {
            await gate.WaitAsync(ct);
            try { await DownloadOneAsync(f, baseUrl, ct); }
            finally { gate.Release(); }
        }));
    }

    private async Task DownloadOneAsync(ManifestFile e, string fallbackUrl, CancellationToken ct)
    {
        string lp = LocalPath(e.Path);
        string tmp = lp + ".tmp";
        string? dir = Path.GetDirectoryName(lp);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        _inflight.TryAdd(e.Path, 0);
        try
        {
            string recordedHash = e.Hash;                   // 캐시에 기록할 해시
            string? acceptedFor = null;                     // 채택한 몸체가 대신하는 서버 검증값
            string? previousHash = null;                    // 직전 새 다운로드의 실제 해시
            bool forceFallback = false;                     // 미러가 404면 기본 주소로
            // 다운로드와 몸체 검증을 최대 4회 돈다. 새로 받은 몸체가 두 번 연속 같은 해시이고 나중 것을 기본 주소에서 받았으면 검증값과 달라도 채택한다.
            string servedFrom = fallbackUrl;
            // The attempt counter starts at 1 and drives PickMirror: 1 and 2 use the hashed
            // mirror, 3 uses its neighbour, 4 uses the fallback. Once it reaches 4, download
            // exceptions are no longer caught.
            int triedMirrors = 1;
            while (true)
            {
                // A fresh start means this attempt downloads a whole body rather than resuming,
                // which is the only case in which its hash can be compared with an earlier
                // download.
                bool freshStart = !File.Exists(tmp);
                string targetMirror = PickMirror(e.Path, triedMirrors, fallbackUrl, forceFallback);
                servedFrom = targetMirror;
                string actual;
                try
                {
                    actual = await DownloadToTempAsync(e, tmp, targetMirror, ct);
                }
                catch (Exception) when (triedMirrors < 4 && !ct.IsCancellationRequested)
                {
                    // 일시적 실패는 재시도 — 기본 주소면 tmp를 남겨 이어 받는다
                    RecordMirrorFailure(targetMirror, fallbackUrl);
                    // A partial tmp file is kept only when the failed source was the base URL,
                    // because later attempts that resume should request the same body.
                    if (targetMirror != fallbackUrl) { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
                    triedMirrors++;
                    continue;
                }
                if (actual == MissingMarker && targetMirror != fallbackUrl)
                {
                    // 이 미러에선 없음 → 기본 주소로 다시
                    RecordMirrorFailure(targetMirror, fallbackUrl);
                    // After a mirror reports 404, forceFallback makes every later attempt for this
                    // file go to the base URL.
                    forceFallback = true;
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    triedMirrors++;
                    continue;
                }
                if (actual == MissingMarker)
                {
                    Interlocked.Increment(ref MissingCount);
                    Interlocked.Increment(ref FilesDone);
                    // A file the base URL reports as missing counts as done, and its manifest size
                    // is added so overall progress can still reach BytesTotal.
                    if (e.Size > 0) Interlocked.Add(ref BytesDownloaded, e.Size);
                    Console.WriteLine("[street] 매니페스트에만 있는 파일 — 건너뜀: " + e.Path + " (404)");
                    try { if (File.Exists(tmp)) File.Delete(tmp); }
                    catch { }
                    return;
                }
                // An empty manifest hash skips verification, and any body received is installed.
                if (!string.IsNullOrEmpty(e.Hash) && !string.Equals(actual, e.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    // A body is accepted despite a mismatch only when it was downloaded from
                    // scratch from the base URL and has the same hash as the previous from-scratch
                    // download. For example, mirror gives X, then the base URL gives X again: X is
                    // installed, and the manifest hash is recorded as AcceptedFor.
                    if (freshStart && targetMirror == fallbackUrl && previousHash != null && string.Equals(previousHash, actual, StringComparison.OrdinalIgnoreCase))
                    {
                        // 같은 몸체가 두 번(나중 것은 기본 주소에서) — 서버 검증값이 틀린 것으로 보고 채택
                        recordedHash = actual;
                        acceptedFor = e.Hash;
                        ReusedPaths.TryAdd(e.Path, 0);
                    }
                    else
                    {
                        try { if (File.Exists(tmp)) File.Delete(tmp); }
                        catch { }
                        // Only whole downloads set previousHash, so a resumed body can never serve
                        // as the first half of a matching pair.
                        if (freshStart) previousHash = actual;
                        // The fourth failed verification raises an error for this file.
                        if (triedMirrors >= 4) throw new InvalidDataException(e.Path + " 무결성 검증 실패");
                        triedMirrors++;
                        continue;
                    }
                }
                _realityFreq.AddOrUpdate(servedFrom, 1, (key, old) => old + 1);
                ReplaceFile(lp, tmp);
                // The entry stores length and write time taken after the move, so CachedHash on
                // the next run can reuse the hash without reading the file.
                _hashCache[e.Path] = new StampedFileEntry { Path = e.Path, Hash = recordedHash, AcceptedFor = acceptedFor, Size = new FileInfo(lp).Length, Modified = File.GetLastWriteTimeUtc(lp).Ticks };
                if (Interlocked.Increment(ref FilesDone) % 64 == 0) FlushCache();   // 캐시는 64건마다(끝에서 한 번 더)
                return;
            }
        }
        finally { _inflight.TryRemove(e.Path, out _); }
    }

    /// <summary>baseUrl + 경로를 tmp로 받는다(가능하면 이어 받기). 404면 MissingMarker, 아니면 받은 파일의 MD5.</summary>
    private async Task<string> DownloadToTempAsync(ManifestFile e, string tmp, string baseUrl, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source combines the caller's cancellation with a 30-second limit that covers
        // the headers and the first read.
        cts.CancelAfter(_requestTimeout);
        long received = 0;
        long resumeFrom = 0;
        long counted = 0;
        try
        {
            if (File.Exists(tmp)) resumeFrom = new FileInfo(tmp).Length;
        }
        catch { resumeFrom = 0; }
        // A leftover tmp file at least as large as the manifest size cannot be resumed, so it is
        // deleted and the download starts over.
        if (e.Size > 0 && resumeFrom >= e.Size)
        {
            try { File.Delete(tmp); } catch { }
            resumeFrom = 0;
        }
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + e.Path);
            if (resumeFrom > 0) req.Headers.Range = new RangeHeaderValue(resumeFrom, null);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            bool partial = resp.StatusCode == HttpStatusCode.PartialContent;
            if (resp.StatusCode == HttpStatusCode.NotFound) return MissingMarker;
            if (!partial && !resp.IsSuccessStatusCode) throw new HttpRequestException($"{e.Path} 다운로드 실패 ({(int)resp.StatusCode})");
            // A server that ignores Range and replies 200 sends the whole body, so the resume
            // offset is dropped and FileMode.Create below overwrites the tmp file.
            if (resumeFrom > 0 && !partial) resumeFrom = 0;
            // The already-present bytes are counted once on resume and remembered in counted, so
            // the catch can take them back out if this attempt fails.
            if (resumeFrom > 0) { Interlocked.Add(ref BytesDownloaded, resumeFrom); counted = resumeFrom; }
            long? expected = resp.Content.Headers.ContentLength;
            FileMode mode = resumeFrom > 0 ? FileMode.Append : FileMode.Create;
            using (var body = await resp.Content.ReadAsStreamAsync(cts.Token))
            using (var fs = new FileStream(tmp, mode, FileAccess.Write, FileShare.None, CopyBufferBytes, true))
            {
                byte[] buffer = new byte[CopyBufferBytes];
                int read;
                while ((read = await body.ReadAsync(buffer.AsMemory(0, CopyBufferBytes), cts.Token)) > 0)
                {
                    // Resetting the timer on each chunk turns the 30-second limit into an idle
                    // timeout, so a slow but steady large download is not cut off.
                    cts.CancelAfter(_requestTimeout);   // 받는 동안은 제한 시간을 매번 연장
                    await fs.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                    received += read;
                    Interlocked.Add(ref BytesDownloaded, read);
                }
            }
            // For a 206 reply, Content-Length covers only the remaining range, which matches
            // received because received counts bytes from this response alone.
            if (expected.HasValue && received != expected.Value) throw new IOException($"{e.Path} 수신 불완전 ({received}/{expected.Value})");
            return await Task.Run(() => ComputeMd5(tmp), ct);
        }
        catch
        {
            // Undoes this attempt's progress contribution, both the bytes read and any resume
            // offset added, so retries are not counted twice.
            Interlocked.Add(ref BytesDownloaded, -(received + counted));
            throw;
        }
    }

    /// <summary>대상 파일을 지우고(안 되면 옆으로 치우고) 새 파일로 바꾼다.</summary>
    private static void ReplaceFile(string target, string source)
    {
        if (File.Exists(target))
        {
            try { File.Delete(target); }
            catch
            {
                // When the target is locked and cannot be deleted, it is renamed aside with a
                // tick-count suffix so the new file can still take its name.
                string aside = target + ".old." + Environment.TickCount.ToString();
                try { File.Move(target, aside); } catch { }
            }
        }
        File.Move(source, target, true);
    }

    /// <summary>매니페스트를 받는다(캐시 우회). 실패하면 null.</summary>
    private async Task<UpdateManifest?> FetchManifestAsync(CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            // A tick-based query parameter, plus no-cache and no-store headers, keep intermediate
            // caches from serving an old manifest.
            string url = _manifestUrl + (_manifestUrl.Contains('?') ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks.ToString();
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!resp.IsSuccessStatusCode) return null;
            using var stream = await resp.Content.ReadAsStreamAsync(cts.Token);
            return await JsonSerializer.DeserializeAsync(stream, ManifestJsonContext.Default.ReleaseInfo, cts.Token);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>길이·수정시각이 캐시와 같으면 캐시된 해시, 아니면 새로 계산해 캐시에 넣는다.</summary>
    private string CachedHash(string relative, string fullPath)
    {
        var fi = new FileInfo(fullPath);
        // A missing file yields an empty string, which never equals a manifest hash.
        if (!fi.Exists) return "";
        long size = fi.Length;
        long ticks = fi.LastWriteTimeUtc.Ticks;
        // Length and write time must both match the cached stamp; a change to either causes the
        // file to be hashed again and the entry replaced.
        if (_hashCache.TryGetValue(relative, out var cached) && cached.Size == size && cached.Modified == ticks) return cached.Hash;
        string hash = ComputeMd5(fullPath);
        _hashCache[relative] = new StampedFileEntry { Path = relative, Hash = hash, Size = size, Modified = ticks };
        return hash;
    }

    private static string ComputeMd5(string path)
    {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferBytes, FileOptions.SequentialScan))
        {
            // Lowercase hex is produced, but every comparison with manifest hashes ignores case.
            return Convert.ToHexStringLower(MD5.HashData(fs));
        }
    }

    /// <summary>매니페스트에서 사라진 경로를 해시 캐시에서 지운다.</summary>
    private void RemoveOrphans(UpdateManifest mf)
    {
        var keep = new HashSet<string>(mf.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // The keys are copied to a list before the loop so entries can be removed while it runs.
        foreach (string key in _hashCache.Keys.ToList())
        {
            if (!keep.Contains(key)) _hashCache.TryRemove(key, out _);
        }
    }

    /// <summary>경로 탈출 방어 + 절대 경로화.</summary>
    private string LocalPath(string relative)
    {
        // The combined path is resolved to absolute form so ".." segments are collapsed before the
        // containment check; "../x" resolves outside the base folder and throws.
        string full = Path.GetFullPath(Path.Combine(_baseDir, relative.Replace('/', Path.DirectorySeparatorChar)));
        string baseFull = Path.GetFullPath(_baseDir);
        // The trailing separator stops a sibling such as "/data2" from passing as inside "/data".
        string basePrefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        if (!full.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase) && !string.Equals(full, baseFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("경로 탈출 차단: " + relative);
        return full;
    }

    static ContentUpdater()
    {
        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 24, PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            EnableMultipleHttp2Connections = true
        };
        _http = new HttpClient(handler);
        // The client's own timeout is disabled because each request sets its own limit through a
        // linked CancellationTokenSource.
        _http.Timeout = Timeout.InfiniteTimeSpan;   // 제한 시간은 요청마다 따로 건다
    }
}
