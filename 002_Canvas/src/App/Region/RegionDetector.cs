/*
 * Resolves the user's two-letter country code once per process and caches it in a static field.
 * The code comes from the loc line of a trace response, or from the device region if that fails. A
 * one-slot semaphore with a second cache check makes concurrent first callers share a single
 * lookup. Later calls return the cached value without waiting.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace App.Region;

/// <summary>사용자 국가를 CDN trace 응답의 loc 값으로 판정하고, 실패하면 기기 지역 설정으로 대신한다.
/// 판정 결과는 한 번 구하면 보관해 다시 쓴다.</summary>
internal static class RegionDetector {
    public const string TraceUrl = "https://cdn.app.example/cdn-cgi/trace";

    static readonly TimeSpan TraceTimeout = TimeSpan.FromSeconds(4L);

    static readonly SemaphoreSlim ResolveGate = new SemaphoreSlim(1, 1);

    static string cachedCountry;

    public static async Task<string> ResolveCountryAsync(HttpClient httpClient, CancellationToken cancellationToken) {
        if (cachedCountry != null) {
            return cachedCountry;
        }
        // Cancellation here throws before the try, so Release is only reached after the gate was
        // actually taken.
        await ResolveGate.WaitAsync(cancellationToken);
        try {
            // Another caller may have filled the cache while this one waited for the gate.
            if (cachedCountry != null) {
                return cachedCountry;
            }
            string country = await FetchTraceCountryAsync(httpClient, cancellationToken);
            string source = "trace";
            // Empty means the request failed or timed out, returned a non-success status, had no
            // loc line, or gave a value that was not two letters.
            if (country.Length == 0) {
                country = GetDeviceCountry();
                source = "device";
            }
            Console.WriteLine($"[street] 국가 판정 {(country.Length == 0 ? "?" : country)} ({source})");
            // An empty result is cached too, so a failed lookup is not retried for the rest of the
            // process.
            cachedCountry = country;
            return country;
        } finally {
            ResolveGate.Release();
        }
    }

    static async Task<string> FetchTraceCountryAsync(HttpClient httpClient, CancellationToken cancellationToken) {
        try {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(TraceTimeout);
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, TraceUrl);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token);
            if (!response.IsSuccessStatusCode) {
                return "";
            }
            string body = await response.Content.ReadAsStringAsync(timeout.Token);
            // Only the first loc line counts. Trim strips a trailing '\r' from CRLF bodies, so
            // "loc=kr\r" becomes "KR", while "loc=XYZ" yields "".
            foreach (string line in body.Split('\n', StringSplitOptions.None)) {
                if (line.StartsWith("loc=", StringComparison.Ordinal)) {
                    string code = line.Substring(4).Trim().ToUpperInvariant();
                    return code.Length == 2 ? code : "";
                }
            }
        } catch {
        }
        return "";
    }

    static string GetDeviceCountry() {
        try {
            string code = RegionInfo.CurrentRegion.TwoLetterISORegionName?.ToUpperInvariant() ?? "";
            // Codes that are not two letters are rejected, as are the values IV and ZZ.
            if (code.Length == 2 && code != "IV" && code != "ZZ") {
                return code;
            }
        } catch {
        }
        return "";
    }
}
