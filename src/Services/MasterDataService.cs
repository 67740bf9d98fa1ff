/*
 * Fetches five defect master lists (statuses, severities, priorities, reproducibilities, phases)
 * for a company from a web API and keeps the last result in memory. EnsureForCompanyAsync first
 * checks a static single-slot cache. On a miss it POSTs a CompanyID body to the primary route
 * through PostAndReadAsync, and tries the fallback route only when the first call yields nothing.
 * It validates the response envelope, copies each DTO list into SimpleItem lists with null names
 * turned into empty strings, and caches the result. ClearCache empties the slot that every
 * instance shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LorsaNo.Models;
using LorsaNo.Models.Api;

namespace LorsaNo.Services
{
    public sealed class MasterDataService
    {
        /// <summary>
        /// Created per instance from the trimmed base URL. The two route constants start with '/',
        /// so they resolve from the host root, and any path segment in apiBaseUrl is not kept.
        /// </summary>
        private readonly HttpClient _http;

        // Single source of truth (prefer the LORMETOAgent route)
        private const string PrimaryPath = "/LORMETOAgent/LORMETOAgent/GetDefectMasters";
        private const string FallbackPath = "/LORMETOAgent/Defects/GetDefectMasters";

        public MasterDataService(string apiBaseUrl)
        {
            // Whitespace-only URLs are rejected here too, with ArgumentNullException; a non-empty
            // but malformed URL fails in the Uri constructor below.
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
                throw new ArgumentNullException(nameof(apiBaseUrl));

            _http = new HttpClient
            {
                BaseAddress = new Uri(apiBaseUrl.TrimEnd('/'))
            };
        }

        // Simple per-company in-memory cache
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Static, so one cached company is shared by every instance. The value 0 means empty,
        /// because EnsureForCompanyAsync never accepts a companyId below 1.
        /// </summary>
        private static int _cachedCompanyId = 0;
        private static DefectMasterData _cached = null;

        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private static List<SimpleItemDto> SafeToList(IEnumerable<SimpleItemDto> src)
            => src?.ToList() ?? new List<SimpleItemDto>();

        /// <summary>
        /// Returns default(T) for a 404 or a blank body, and EnsureForCompanyAsync reads that as a
        /// signal to try the next route. Other status codes, including server errors, are not
        /// checked: any non-empty body is deserialized into T. Only a body that isn't valid JSON
        /// for T throws, wrapped with the path and status code. Network errors and cancellation
        /// propagate unchanged.
        /// </summary>
        private async Task<T> PostAndReadAsync<T>(string path, string payload, CancellationToken ct)
        {
            var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var httpResponse = await _http.PostAsync(path, content, ct);

            if (httpResponse.StatusCode == HttpStatusCode.NotFound)
            {
                // Treat 404 as handled by caller
                return default;
            }

            var body = await httpResponse.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(body))
                return default;

            try
            {
                return JsonSerializer.Deserialize<T>(body, _jsonOptions);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"{path}: HTTP {(int)httpResponse.StatusCode} returned an unreadable response. {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Safe: returns masters for this companyId (caches for this run).
        /// Uses POST because API exposes [HttpPost("GetDefectMasters")].
        /// </summary>
        public async Task<DefectMasterData> EnsureForCompanyAsync(int companyId, CancellationToken ct = default)
        {
            if (companyId <= 0)
                throw new ArgumentOutOfRangeException(nameof(companyId), "CompanyID must be greater than 0.");

            lock (_cacheLock)
            {
                // Only a hit for the same company returns the cached object, and callers all
                // receive that same instance, so changes made to its lists are seen by later
                // callers.
                if (_cached != null && _cachedCompanyId == companyId)
                    return _cached;
            }

            // The lock is not held during the HTTP calls, so two concurrent misses both fetch, and
            // the one that finishes last is what stays cached.
            var body = new { CompanyID = companyId };
            var payload = JsonSerializer.Serialize(body, new JsonSerializerOptions
            {
                PropertyNamingPolicy = null // keep CompanyID exactly
            });

            // Try primary, then fallback
            var env = await PostAndReadAsync<ServiceResponse<GetDefectMastersResponse>>(PrimaryPath, payload, ct);
            // Only a null envelope (404, empty body or JSON null) moves on to the fallback route;
            // an exception from the primary call propagates, and the fallback is not tried.
            if (env == null)
            {
                env = await PostAndReadAsync<ServiceResponse<GetDefectMastersResponse>>(FallbackPath, payload, ct);
            }

            // If still null (e.g., 404 or empty body on both), surface a clear error
            if (env == null)
                throw new InvalidOperationException("GetDefectMasters: no response from API (both routes failed).");

            // A reply with Success false surfaces the server's Message when it has one.
            if (!env.Success || env.Data is null)
                throw new InvalidOperationException(env.Message ?? "Invalid GetDefectMasters response.");

            var d = env.Data;
            var masters = new DefectMasterData
            {
                DefectStatuses = SafeToList(d.DefectStatuses)
                    .Select(x => new SimpleItem { Id = x.Id, Name = x.Name ?? string.Empty })
                    .ToList(),

                DefectSeverities = SafeToList(d.DefectSeverities)
                    .Select(x => new SimpleItem { Id = x.Id, Name = x.Name ?? string.Empty })
                    .ToList(),

                DefectPriorities = SafeToList(d.DefectPriorities)
                    .Select(x => new SimpleItem { Id = x.Id, Name = x.Name ?? string.Empty })
                    .ToList(),

                DefectReproducibilities = SafeToList(d.DefectReproducibilities)
                    .Select(x => new SimpleItem { Id = x.Id, Name = x.Name ?? string.Empty })
                    .ToList(),

                DefectPhases = SafeToList(d.DefectPhases)
                    .Select(x => new SimpleItem { Id = x.Id, Name = x.Name ?? string.Empty })
                    .ToList()
            };

            // The result is rejected only when all five lists are empty; one non-empty list is
            // enough for it to be accepted and cached.
            if (masters.DefectStatuses.Count == 0 &&
                masters.DefectSeverities.Count == 0 &&
                masters.DefectPriorities.Count == 0 &&
                masters.DefectReproducibilities.Count == 0 &&
                masters.DefectPhases.Count == 0)
            {
                throw new InvalidOperationException("GetDefectMasters returned empty lists. Check CompanyID and route.");
            }

            // Stored only after every check has passed, so a failed call leaves the previously
            // cached company in place.
            lock (_cacheLock)
            {
                _cachedCompanyId = companyId;
                _cached = masters;
            }

            return masters;
        }

        /// <summary>Clear cache if you log out or switch company.</summary>
        public static void ClearCache()
        {
            lock (_cacheLock)
            {
                // Resetting the id to 0 means no later lookup can match it, since valid ids are
                // positive.
                _cachedCompanyId = 0;
                _cached = null;
            }
        }

        // Minimal local DTOs (keep internal to this service)
        private sealed class GetDefectMastersResponse
        {
            public IEnumerable<SimpleItemDto> DefectStatuses { get; set; }
            public IEnumerable<SimpleItemDto> DefectSeverities { get; set; }
            public IEnumerable<SimpleItemDto> DefectPriorities { get; set; }
            public IEnumerable<SimpleItemDto> DefectReproducibilities { get; set; }
            public IEnumerable<SimpleItemDto> DefectPhases { get; set; }
        }

        private sealed class SimpleItemDto
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }
    }
}
