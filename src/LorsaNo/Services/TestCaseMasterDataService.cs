/*
 * Fetches test case status and priority lists for a company from an HTTP API and turns them into
 * TestCaseMasterData, keeping one company's result in a cache shared by all instances.
 * EnsureForCompanyAsync checks the cache, posts the company ID to a primary route, tries a
 * fallback route when the first yields nothing, validates the envelope, maps the items and caches
 * them. PostAndReadAsync does the POST and JSON reading for both routes, and ClearCache empties
 * the cache.
 */
using LorsaNo.Models;
using LorsaNo.Models.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LorsaNo.Services
{
    public sealed class TestCaseMasterDataService
    {
        private const string PrimaryPath = "/LORMETOAgent/LORMETOAgent/GetTestCaseMasters";
        private const string FallbackPath = "/LORMETOAgent/TestCases/GetTestCaseMasters";

        private readonly HttpClient _http;

        /// <summary>
        /// Static, so every instance shares one cached company; the lock guards the ID and data
        /// pair so a reader never sees one updated without the other.
        /// </summary>
        private static readonly object _cacheLock = new();
        private static int _cachedCompanyId = 0;
        private static TestCaseMasterData? _cached = null;

        /// <summary>
        /// Case-insensitive, so reply fields like "success" or "id" bind to Success and ID.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public TestCaseMasterDataService(string apiBaseUrl)
        {
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
                throw new ArgumentNullException(nameof(apiBaseUrl));

            // The paths start with "/", so they resolve against the host root and any path segment
            // in apiBaseUrl is replaced; a value that is not an absolute URI makes new Uri throw.
            _http = new HttpClient
            {
                BaseAddress = new Uri(apiBaseUrl.TrimEnd('/'))
            };
        }

        private sealed class SimpleItemDto
        {
            public int ID { get; set; }
            public string? Name { get; set; }
        }

        private sealed class GetTestCaseMastersResponse
        {
            public IEnumerable<SimpleItemDto>? TestCaseStatus { get; set; }
            public IEnumerable<SimpleItemDto>? TestCasePriority { get; set; }
        }

        private static List<SimpleItemDto> SafeToList(IEnumerable<SimpleItemDto>? src)
            => src?.ToList() ?? new List<SimpleItemDto>();

        public async Task<TestCaseMasterData> EnsureForCompanyAsync(
            int companyId,
            CancellationToken ct = default)
        {
            if (companyId <= 0)
                throw new ArgumentOutOfRangeException(nameof(companyId), "CompanyID must be greater than 0.");

            // fast path: cache hit for same company
            lock (_cacheLock)
            {
                // The lock is released before the network call, so concurrent calls for the same
                // company can both fetch, and the later write wins.
                if (_cached is not null && _cachedCompanyId == companyId)
                    return _cached;
            }

            // Always send camelCase explicitly, not PascalCase, to avoid property-name mismatch.
            var payload = JsonSerializer.Serialize(
                new { companyID = companyId },
                new JsonSerializerOptions { PropertyNamingPolicy = null });

            var envelope = await PostAndReadAsync<ServiceResponse<GetTestCaseMastersResponse>>(
                PrimaryPath,
                payload,
                ct);

            // Null means 404 or an empty body from the first route; other statuses with a
            // non-empty body, and network exceptions, never reach the fallback.
            if (envelope is null)
            {
                envelope = await PostAndReadAsync<ServiceResponse<GetTestCaseMastersResponse>>(
                    FallbackPath,
                    payload,
                    ct);
            }

            if (envelope is null)
                throw new InvalidOperationException("GetTestCaseMasters: no response from API (both routes failed).");

            // A readable error envelope, such as one with Success false, ends here with its
            // message.
            if (!envelope.Success || envelope.Data is null)
                throw new InvalidOperationException(envelope.Message ?? "Invalid GetTestCaseMasters response.");

            var list = envelope.Data;

            var result = new TestCaseMasterData
            {
                TestCaseStatus = SafeToList(list.TestCaseStatus)
                    .Select(x => new SimpleItem
                    {
                        Id = x.ID,
                        Name = x.Name ?? string.Empty
                    })
                    .ToList(),

                TestCasePriority = SafeToList(list.TestCasePriority)
                    .Select(x => new SimpleItem
                    {
                        Id = x.ID,
                        Name = x.Name ?? string.Empty
                    })
                    .ToList()
            };

            // If the API returns empty master lists,
            // surface it clearly instead of silently showing 0 options.
            if (result.TestCaseStatus.Count == 0 && result.TestCasePriority.Count == 0)
            {
                // Thrown before caching, so a later call retries the API rather than reusing empty
                // lists.
                throw new InvalidOperationException(
                    "GetTestCaseMasters returned empty lists. Check CompanyID and route.");
            }

            // Replaces any other company's data, since only one company is held at a time.
            lock (_cacheLock)
            {
                _cachedCompanyId = companyId;
                _cached = result;
            }

            return result;
        }

        public static void ClearCache()
        {
            lock (_cacheLock)
            {
                _cachedCompanyId = 0;
                _cached = null;
            }
        }

        private async Task<T?> PostAndReadAsync<T>(string path, string payload, CancellationToken ct)
        {
            var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(path, content, ct);

            // Returning null on 404 lets the caller try the other route.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return default;

            var raw = await resp.Content.ReadAsStringAsync(ct);

            if (string.IsNullOrWhiteSpace(raw))
                return default;

            try
            {
                return JsonSerializer.Deserialize<T>(raw, _jsonOptions);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"{path}: HTTP {(int)resp.StatusCode} returned an unreadable response. {ex.Message}", ex);
            }
        }
    }
}
