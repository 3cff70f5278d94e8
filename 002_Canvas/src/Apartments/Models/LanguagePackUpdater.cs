/*
 * Downloads per-language font assets listed in a JSON manifest into a root folder, and records
 * which files each language owns. UpdateAsync drives the flow: it fetches the manifest, keeps the
 * assets for one language and optionally the "*" shared ones, and skips any whose local size and
 * hash already match. It then downloads the rest through a temp file with retries, and rewrites
 * that language's lines in the "lang.done" list. IsInstalled and ListFontFiles read only that list
 * plus the file system. Progress counters and volatile flags are public fields, reset at the start
 * of each UpdateAsync call.
 */
namespace Apartments.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Region;

/// <summary>
/// 언어별 폰트 자산을 받아 적재 폴더에 저장하고, 언어마다 적재된 파일 목록을 기록합니다.
/// 받은 파일은 크기·해시 검증 후 원자적으로 교체합니다.
/// </summary>
public sealed class LanguagePackUpdater
{
    /// <summary>번들 manifest 주소.</summary>
    public const string DefaultManifestUrl = "https://updates.example/update/lang.json";

    /// <summary>모든 언어에 해당하는 자산의 언어 코드.</summary>
    public const string AnyCodeWildcard = "*";

    /// <summary>누적 수신 바이트.</summary>
    public long BytesDownloaded;

    /// <summary>받아야 할 전체 바이트.</summary>
    public long TotalBytes;

    /// <summary>
    /// Volatile, so a thread polling these flags sees each write without taking a lock.
    /// </summary>
    public volatile bool IsChecking;
    public volatile bool IsDownloading;
    public volatile bool IsCancelRequested;
    public volatile bool IsFinished;
    /// <summary>진행 메시지.</summary>
    public volatile string StatusMessage = "";
    readonly string rootDir;
    readonly string manifestUrl;
    static readonly HttpClient httpClient;
    static readonly TimeSpan stallTimeout;
    const int BufferSize = 81920;
    /// <summary>언어별 적재 완료 파일 목록(언어\t경로 한 줄씩).</summary>
    readonly string doneListPath;


    /// <summary>
    /// The done list always sits at rootDirectory/lang.done. A null manifestUrl falls back to
    /// DefaultManifestUrl.
    /// </summary>
    public LanguagePackUpdater(string rootDirectory, string? manifestUrl = null)
    {
        rootDir = rootDirectory;
        this.manifestUrl = manifestUrl ?? DefaultManifestUrl;
        doneListPath = Path.Combine(rootDirectory, "lang.done");
    }

    /// <summary>해당 언어용으로 기록된 파일이 하나 이상 있고 모두 존재하면 참.</summary>
    public bool IsInstalled(string languageCode)
    {
        // Any recorded file that is missing fails the check at once. An empty list skips the loop
        // and fails on the count below, so a language with no lines is never reported as
        // installed.
        foreach (var relPath in ReadDoneList(languageCode))
            if (!File.Exists(ResolvePath(relPath)))
                return false;
        return ReadDoneList(languageCode).Count > 0;
    }

    /// <summary>
    /// 이 디바이스에 적재된 폰트 파일들(일반/굵게). 적재 완료 목록에 기록되고
    /// 실제로 존재하는 파일만 돌려준다. 파일 이름이 "Bold" 로 끝나면 굵게로 잡는다.
    /// </summary>
    public System.Collections.Generic.List<System.ValueTuple<string, string>> ListFontFiles(string languageCode)
    {
        // Each tuple is (weight, full path), where weight is "bold" or "regular".
        var fonts = new System.Collections.Generic.List<(string, string)>();
        foreach (var relPath in ReadDoneList(languageCode))
        {
            var fullPath = ResolvePath(relPath);
            if (!File.Exists(fullPath)) continue;
            var fileName = Path.GetFileNameWithoutExtension(fullPath);
            // The test uses the name without its extension, so "Noto-Bold.ttf" gives "bold".
            // "BoldFace.ttf" gives "regular" because only the ending is checked, and the check
            // ignores case.
            fonts.Add((fileName.EndsWith("Bold", StringComparison.OrdinalIgnoreCase)
                ? "bold" : "regular", fullPath));
        }
        return fonts;
    }

    /// <summary>파일의 적재 여부를 판정합니다.</summary>
    bool IsAssetCurrent(AssetEntry asset)
    {
        try
        {
            string fullPath = ResolvePath(asset.Path);
            if (!File.Exists(fullPath))
                return false;

            // A Size of 0 or less means the size is not checked, so only the hash decides.
            if (asset.Size > 0 && new FileInfo(fullPath).Length != asset.Size)
                return false;

            // With no hash given, an existing file of the right size counts as current.
            if (string.IsNullOrEmpty(asset.Hash))
                return true;

            return string.Equals(MD5Of(fullPath), asset.Hash, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure counts as "not current", so the asset is downloaded again. This includes
            // an unreadable file or a path rejected by ResolvePath.
            return false;
        }
    }

    /// <summary>파일은 무결성 검증 후 원자적으로 대체하고, 취소되지 않는 한 최대 3회 시도합니다.</summary>
    async Task DownloadAssetAsync(AssetEntry asset, string baseUrl, CancellationToken cancelToken)
    {
        // ResolvePath is called outside the retry loop. A path that escapes the root throws
        // straight out to UpdateAsync.
        string targetPath = ResolvePath(asset.Path);
        string tempPath = targetPath + ".tmp";
        string? targetDir = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(targetDir))
            Directory.CreateDirectory(targetDir);
        // The loop only ends by returning or throwing. The catch filter lets the third failure, or
        // any failure after caller cancellation, propagate unchanged.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            long received = 0;
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
                // The linked token is cancelled after 30 s without progress. A stall cancels only
                // this token, not cancelToken, so the filter below still allows a retry.
                linked.CancelAfter(stallTimeout);
                using var response = await httpClient.GetAsync(baseUrl + asset.Path, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{asset.Path} 다운로드 실패 ({(int)response.StatusCode})");

                long? contentLength = response.Content.Headers.ContentLength;
                using var source = await response.Content.ReadAsStreamAsync(linked.Token);
                using (var target = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    // The timer is reset after every chunk. A large file can therefore take any
                    // total time, as long as no single wait exceeds stallTimeout.
                    while ((read = await source.ReadAsync(buffer.AsMemory(0, 81920), linked.Token)) > 0)
                    {
                        linked.CancelAfter(stallTimeout);
                        await target.WriteAsync(buffer.AsMemory(0, read), linked.Token);
                        received += read;
                        // The shared counter is updated per chunk for progress. The local count is
                        // kept so a failed attempt can be subtracted again.
                        Interlocked.Add(ref BytesDownloaded, read);
                    }
                }
                // This is checked only when the server sent Content-Length. For example, 500 of
                // 1000 bytes throws and leads to a retry.
                if (contentLength.HasValue && received != contentLength.Value)
                    throw new IOException($"{asset.Path} 수신 불완전 ({received}/{contentLength.Value})");
                if (!string.IsNullOrEmpty(asset.Hash)
                    && !string.Equals(MD5Of(tempPath), asset.Hash,
                                      StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(asset.Path + " 무결성 검증 실패");

                // The target is replaced only after size and hash both pass. A failed attempt
                // leaves the old file untouched.
                ReplaceFile(targetPath, tempPath);
                return;
            }
            catch (Exception)
            when (attempt < 3 && !cancelToken.IsCancellationRequested)
            {
                // This undoes this attempt's bytes, so the next attempt does not count them twice.
                // Failures while deleting the temp file are ignored.
                Interlocked.Add(ref BytesDownloaded, -received);
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                }
            }
        }
    }


    /// <summary>manifest 를 받아 이 언어(includeShared 면 "*" 자산도)의 바뀐 파일만 받고 적재 목록을 기록합니다.</summary>
    public async Task UpdateAsync(string languageCode, bool includeShared, CancellationToken cancelToken)
    {
        // Resets all public state, so the counters describe only this run.
        IsChecking = true; IsDownloading = false; IsCancelRequested = false; IsFinished = false;
        StatusMessage = ""; BytesDownloaded = 0; TotalBytes = 0;
        try
        {
            ContentManifest? manifest = await FetchManifestAsync(cancelToken);
            // An unreachable or unparsable manifest ends the run quietly, and the done list is not
            // touched.
            if (manifest == null) return;
            var assets = manifest.Assets.Where(a => string.Equals(a.Language, languageCode, StringComparison.OrdinalIgnoreCase) || (includeShared && a.Language == AnyCodeWildcard)).ToList();
            var pending = assets.Where(a => !IsAssetCurrent(a)).ToList();
            // TotalBytes covers only assets that still need downloading. Assets with Size 0 add
            // nothing to it.
            TotalBytes = pending.Sum(a => a.Size);
            // Downloads run one at a time. A failure that survives its retries, or a cancellation,
            // throws here, so the done list is not rewritten.
            foreach (var asset in pending) await DownloadAssetAsync(asset, manifest.BaseUrl, cancelToken);
            // The list records every matched asset, including ones that were already current. This
            // way it describes the whole language, not just this run's downloads.
            WriteDoneList(languageCode, assets.Select(a => a.Path).ToList());
            IsFinished = assets.Count > 0;
            IsCancelRequested = true;
        }
        finally { IsChecking = false; IsDownloading = true; }
    }

    /// <summary>캐시를 우회해 manifest 를 받습니다. 실패하면 null.</summary>
    async Task<ContentManifest?> FetchManifestAsync(CancellationToken cancelToken)
    {
        try
        {
            // The tick-count query parameter makes every URL unique. Together with the no-cache
            // headers, this bypasses cached copies of the manifest.
            string url = manifestUrl + (manifestUrl.Contains('?') ? "&" : "?")
                + "t=" + DateTime.UtcNow.Ticks;

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
            // A fixed 20 s limit covers the headers, the body read and deserialization together.
            linked.CancelAfter(TimeSpan.FromSeconds(20));
            using HttpResponseMessage response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                linked.Token);
            if (!response.IsSuccessStatusCode)
                return null;

            using Stream body = await response.Content.ReadAsStreamAsync(linked.Token);
            return await JsonSerializer.DeserializeAsync(
                body, ManifestJsonContext2.Default.ManifestInfo, linked.Token);
        }
        catch
        {
            return null;
        }
    }


    /// <summary>해당 언어로 기록된 적재 완료 파일 경로들.</summary>
    List<string> ReadDoneList(string languageCode)
    {
        var paths = new List<string>();
        try
        {
            if (!File.Exists(doneListPath))
                return paths;

            foreach (var line in File.ReadAllLines(doneListPath))
            {
                // Lines have the form "language<TAB>relative path". A line with no tab, or with
                // the tab first, is skipped.
                int tab = line.IndexOf('\t');
                if (tab > 0
                    && string.Equals(line.Substring(0, tab), languageCode,
                                     StringComparison.OrdinalIgnoreCase))
                {
                    // The path is trimmed, and an empty path after the tab is dropped.
                    var relPath = line.Substring(tab + 1).Trim();
                    if (relPath.Length > 0)
                        paths.Add(relPath);
                }
            }
        }
        catch
        {
        }
        return paths;
    }

    /// <summary>해당 언어의 기존 기록을 지우고 새 파일 목록으로 바꿔 씁니다.</summary>
    void WriteDoneList(string languageCode, List<string> relPaths)
    {
        try
        {
            var lines = new List<string>();
            if (File.Exists(doneListPath))
                foreach (var line in File.ReadAllLines(doneListPath))
                {
                    int tab = line.IndexOf('\t');
                    // Keeps lines for other languages, plus nonblank lines with no usable tab.
                    // Only this language's lines are replaced. For example, "ko\tA" and "ja\tB"
                    // rewritten for ko with [C] become "ja\tB" and "ko\tC".
                    if (tab <= 0
                        || !string.Equals(line.Substring(0, tab), languageCode,
                                          StringComparison.OrdinalIgnoreCase))
                    {
                        if (line.Trim().Length > 0)
                            lines.Add(line);
                    }
                }

            foreach (var relPath in relPaths)
                lines.Add(languageCode + "\t" + relPath);
            // The whole file is rewritten. Any I/O error is swallowed, leaving the previous list
            // in place.
            File.WriteAllLines(doneListPath, lines);
        }
        catch
        {
        }
    }


    /// <summary>기존 파일을 지우거나(실패하면 옆으로 옮기고) 임시 파일로 교체합니다.</summary>
    static void ReplaceFile(string targetPath, string tempPath)
    {
        // If the old file cannot be deleted, for example because it is locked, it is renamed aside
        // with a TickCount suffix. The overwrite move below is still attempted either way.
        if (File.Exists(targetPath))
        {
            try
            {
                File.Delete(targetPath);
            }
            catch
            {
                try
                {
                    File.Move(targetPath, targetPath + ".old." + Environment.TickCount);
                }
                catch
                {
                }
            }
        }
        File.Move(tempPath, targetPath, true);
    }


    /// <summary>파일의 MD5 를 소문자 hex 로 돌려줍니다.</summary>
    static string MD5Of(string filePath)
    {
        using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                                       FileShare.Read, 81920,
                                       FileOptions.SequentialScan))
        {
            // The hash is lowercase hex. Callers compare it ignoring case, so uppercase manifest
            // hashes still match.
            return Convert.ToHexStringLower(MD5.HashData(stream));
        }
    }


    /// <summary>상대 경로를 적재 폴더 안의 전체 경로로 바꿉니다.</summary>
    string ResolvePath(string relPath)
    {
        // rel 이 "../" 로 적재 폴더 밖을 가리키는 것을 막습니다.
        string fullPath = Path.GetFullPath(
            Path.Combine(rootDir, relPath.Replace('/', Path.DirectorySeparatorChar)));
        // The root prefix always ends with a separator. For example, with root "/data/packs",
        // "../x" resolves to "/data/x" and is rejected. "/data/packs2/f" also fails, because it
        // does not start with "/data/packs/".
        string root = Path.GetFullPath(rootDir);
        string rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // The comparison ignores case, and a path equal to the root itself is accepted.
        if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("경로 탈출 차단: " + relPath);
        return fullPath;
    }


    /// <summary>
    /// One client is shared by every instance. Its own timeout is infinite, so the 20 s manifest
    /// limit and the 30 s stall limit are the only time limits.
    /// </summary>
    static LanguagePackUpdater()
    {
        // At most four parallel connections per host. Pooled connections are recycled every two
        // minutes.
        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 4,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        };
        var client = new HttpClient(handler);
        client.Timeout = Timeout.InfiniteTimeSpan;
        httpClient = client;
        stallTimeout = TimeSpan.FromSeconds(30);
    }
}

/// <summary>
/// JSON shape of a manifest with a file list and mirrors. Mirrors has no initializer, so it stays
/// null when "mirrors" is absent from the JSON.
/// </summary>
public sealed class UpdateManifest
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("generated")]
    public string Generated { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("fileCount")]
    public int FileCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("totalSize")]
    public long TotalSize { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("files")]
    public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();

    [System.Text.Json.Serialization.JsonPropertyName("mirrors")]
    public List<MirrorInfo> Mirrors { get; set; }
}

/// <summary>
/// A mirror base URL together with the list of country codes it lists.
/// </summary>
public sealed class MirrorInfo
{
    [System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
    public string BaseUrl { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("countries")]
    public List<string> Countries { get; set; } = new List<string>();
}

/// <summary>
/// Manifest entry whose JSON key "mtime" is bound to Modified.
/// </summary>
public sealed class ManifestFile
{
    [System.Text.Json.Serialization.JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("hash")]
    public string Hash { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("size")]
    public long Size { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("mtime")]
    public long Modified { get; set; }
}

/// <summary>
/// A stamped set of file entries, keyed in JSON by "manifestStamp" and "files".
/// </summary>
public sealed class ManifestIndex
{
    [System.Text.Json.Serialization.JsonPropertyName("manifestStamp")]
    public string ManifestStamp { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("files")]
    public List<StampedFileEntry> Files { get; set; } = new List<StampedFileEntry>();
}

/// <summary>
/// Like ManifestFile, but uses the JSON key "modified" and adds "acceptedFor", which stays null
/// when absent.
/// </summary>
public sealed class StampedFileEntry
{
    [System.Text.Json.Serialization.JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("hash")]
    public string Hash { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("size")]
    public long Size { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("modified")]
    public long Modified { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("acceptedFor")]
    public string AcceptedFor { get; set; }
}
