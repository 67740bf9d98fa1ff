/*
 * Gathers source files into one size-capped text pack and sends it to the OpenAI chat completions
 * endpoint to get defect records back as JSON. AnalyzeAsync resolves the API key, packs the files,
 * and builds the master-table block. It then runs a strict pass, and a second best-effort pass
 * only when the first yields no defects. Each pass goes through CallOpenAiAsync, which sends a
 * JSON-schema response format and returns the message content. TryExtractDefects then turns that
 * content into a list of DefectRecord, trying several JSON shapes in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LorsaNo.Models;

namespace LorsaNo.Services
{
    public sealed class OpenAiDefectService
    {
        /// <summary>
        /// Shared by both passes. Whether injected or created here, its timeout is overwritten with
        /// ten minutes because a single completion over a large pack can take a long time.
        /// </summary>
        private readonly HttpClient _http;
        private readonly IProgress<string>? _log;
        /// <summary>
        /// Per-file and whole-pack character caps. A file is cut to the first limit before the
        /// second is checked, so one file can use at most about 40,000 of the 250,000 pack
        /// characters plus its header.
        /// </summary>
        private const int MaxCharsPerFile = 40_000;
        private const int MaxTotalChars = 250_000;

        /// <summary>
        /// HttpClient rejects Timeout changes once it has sent a request, so an injected client
        /// must be fresh. The logger may be null, in which case Log does nothing.
        /// </summary>
        public OpenAiDefectService(HttpClient? httpClient = null, IProgress<string>? logger = null)
        {
            _http = httpClient ?? new HttpClient();
            _http.Timeout = TimeSpan.FromMinutes(10);
            _log = logger;
        }

        private void Log(string msg) => _log?.Report(msg);

        /// <summary>
        /// Convenience overload that runs the analysis without master tables, so the prompt carries
        /// the "no master tables" note instead.
        /// </summary>
        public Task<IReadOnlyList<DefectRecord>> AnalyzeAsync(string basePrompt, IEnumerable<string> filePaths, CancellationToken ct = default)
            => AnalyzeAsync(basePrompt, filePaths, null, ct);

        /// <summary>
        /// Throws InvalidOperationException before any file work when no key is found. It returns
        /// the strict-pass list if it holds at least one defect, otherwise the best-effort list, or
        /// an empty list when neither pass could be parsed.
        /// </summary>
        public async Task<IReadOnlyList<DefectRecord>> AnalyzeAsync(string basePrompt, IEnumerable<string> filePaths, DefectMasterData? masters, CancellationToken ct = default)
        {
            Log("Preparing OpenAI analysis…");

            // lookedAt always receives the settings-file path, even when the key came from an
            // environment variable, so the error message can name it.
            var apiKey = GetOpenAiKey(out var lookedAt);
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                Log("No OpenAI API key found.");
                throw new InvalidOperationException(
                    "OPENAI_API_KEY environment variable or settings file is not set. Also looked for: " + lookedAt);
            }

            var sb = new StringBuilder();
            int total = 0;
            int fileCount = 0;

            // At most 300 paths are considered, and unreadable ones still count toward that 300.
            foreach (var path in filePaths.Take(300))
            {
                string content;
                try
                {
                    content = File.ReadAllText(path);
                }
                catch
                {
                    // Any read failure (missing file, access denied, locked) drops only that file
                    // and packing continues.
                    Log("Skipping unreadable file: " + path);
                    continue;
                }

                // Example: a 50,000-char file keeps characters 0 to 39,999, and the rest of that
                // file never reaches the model.
                if (content.Length > MaxCharsPerFile)
                {
                    Log($"Truncating large file to {MaxCharsPerFile} chars: {path}");
                    content = content.Substring(0, MaxCharsPerFile);
                }

                // Chunk length is 10 header chars, plus the path, plus 3 newlines, plus the
                // content. For path "a.cs" with 40,000 chars that gives 40,017, so six such files
                // total 240,102 and a seventh (280,119) would exceed the cap.
                var chunk = $"--- FILE: {path}\n{content}\n\n";
                // This is a break, not a continue: once one chunk does not fit, later smaller
                // files are not tried either.
                if (total + chunk.Length > MaxTotalChars)
                {
                    Log("Reached MaxTotalChars limit; remaining files are not included in this call.");
                    break;
                }

                sb.Append(chunk);
                total += chunk.Length;
                fileCount++;
            }

            Log($"Packed {fileCount} file(s), {total} characters for OpenAI.");

            try
            {
                // Writes the exact packed text next to the executable; any failure is swallowed so
                // it never stops the analysis.
                var debugPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prompt_pack_debug.txt");
                File.WriteAllText(debugPath, sb.ToString());
                Log("Wrote prompt pack debug file: " + debugPath);
            }
            catch
            {
                // ignore debug write issues
            }

            // Build a compact text block listing the master tables we expect the model to use
            var mastersBlock = BuildMastersBlock(masters);

            // ---------------- Pass A: strict ELDQ (cross-layer) ----------------
            Log("Calling OpenAI – Pass A (Strict ELDQ)…");

            // The strict system message limits the model to evidence chains across layers and
            // restricts the five lookup IDs to the values listed in the masters block.
            var systemStrict = @"You are LORMETO-Intel Defect Analyzer.
Output MUST be valid JSON matching the schema. No prose, no code fences.
Prefer defects backed by a monotonic chain:
  entrypoint/handler → logic/service → repository/data → SQL/query (when available).
If there is insufficient evidence for a concrete defect, return an empty array/object as per schema.
When choosing defectStatusID / defectSeverityID / defectPriorityID / defectReproducibilityID / defectPhaseID,
you MUST only use the IDs and names from the provided master tables. Do NOT invent new values.";

            // Shared user message: the caller's prompt, the packed files, the masters block, and
            // the field list. The field list mirrors the required properties of the JSON schema
            // sent in CallOpenAiAsync.
            var userCommon = $@"
PROMPT:
{basePrompt}

FILES (truncated pack):
{sb}

{mastersBlock}
Return ONLY defects with these fields exactly:
defectCode (string), projectID (int), title (string), description (string), dateReported (string),
createdBy (int), reportedBy (int), environmentID (int), defectStatusID (int),
defectSeverityID (int), defectPriorityID (int), defectReproducibilityID (int), defectPhaseID (int).
";

            // The strictArraySchema argument does not change the request; both passes send the
            // same object schema with a "defects" array.
            var json = await CallOpenAiAsync(apiKey, systemStrict, userCommon, strictArraySchema: false, ct: ct);
            Log($"OpenAI strict pass returned {json.Length} characters of JSON.");

            var result = TryExtractDefects(json);
            Log(result is { Count: > 0 } ? $"Strict pass produced {result.Count} defect(s)." : "Strict pass returned 0 defects.");

            // A parsed but empty list counts as no result, just like a null, so an empty strict
            // answer still triggers Pass B.
            if (result is { Count: > 0 }) return result;

            // ---------------- Pass B: Best-Effort (single-layer allowed; must be explicit) ----------------
            Log("Running OpenAI – Pass B (Best-Effort)…");

            var systemBest = @"You are LORMETO-Intel Defect Analyzer (Best-Effort Mode).
Output MUST be valid JSON matching the schema. No prose, no code fences.
If cross-layer evidence is unavailable, you MAY report single-layer defects,
but you must cite concrete evidence (function names, fields, table/column names, exact line snippets) and
include a numeric 'confidence' in [0.0, 1.0].
Focus on correctness/security/data-consistency/validation defects. Avoid vague style/naming comments.
Produce 1–6 best, diverse findings if possible; otherwise return an empty set.
When choosing defectStatusID / defectSeverityID / defectPriorityID / defectReproducibilityID / defectPhaseID,
you MUST only use the IDs and names from the provided master tables. Do NOT invent new values.";

            // Pass B reuses the whole strict user message and appends permission for single-layer
            // findings. The schema still forbids extra properties, so any requested confidence or
            // evidence fields must fit within it.
            var userBest = userCommon +
                "\nIf you lack cross-layer evidence, still return best-effort defects that are well-justified and specific.\n" +
                "You may add optional fields 'confidence' (number) and 'evidence' (string) to help the reviewer.";

            var jsonBest = await CallOpenAiAsync(apiKey, systemBest, userBest, strictArraySchema: false, ct: ct);
            Log($"OpenAI best-effort pass returned {jsonBest.Length} characters of JSON.");

            var result2 = TryExtractDefects(jsonBest);
            Log(result2 is { Count: > 0 } ? $"Best-effort pass produced {result2.Count} defect(s)." : "Best-effort pass returned 0 defects.");

            // A null from TryExtractDefects is turned into an empty list, so callers never receive
            // null.
            return result2 ?? new List<DefectRecord>();
        }

        /// <summary>
        /// Renders each non-empty master list as "ID → Name" lines under one header. With null
        /// masters only a fallback note is returned; with all lists empty only the header line
        /// remains.
        /// </summary>
        private static string BuildMastersBlock(DefectMasterData? masters)
        {
            if (masters is null)
            {
                return "NOTE: No defect master tables were provided. If you choose IDs, keep them consistent and realistic.\n";
            }

            var sb = new StringBuilder();

            // Local helper that writes into the enclosing sb. Null or empty lists are skipped
            // entirely, so their label never appears.
            void AppendList(string label, IReadOnlyList<SimpleItem>? items)
            {
                if (items is null || items.Count == 0) return;
                sb.AppendLine(label + " (ID → Name):");
                foreach (var it in items)
                    sb.AppendLine($"- {it.Id}: {it.Name}");
                sb.AppendLine();
            }

            sb.AppendLine("DEFECT MASTER TABLES (use these exact IDs and names; do NOT invent new values):");
            AppendList("DefectStatusID", masters.DefectStatuses);
            AppendList("DefectSeverityID", masters.DefectSeverities);
            AppendList("DefectPriorityID", masters.DefectPriorities);
            AppendList("DefectReproducibilityID", masters.DefectReproducibilities);
            AppendList("DefectPhaseID", masters.DefectPhases);

            // TrimEnd drops the blank line left after the last list, so the block ends cleanly
            // before the field list in the user message.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Sends one system and one user message with a strict JSON-schema response format. It
        /// returns the assistant message content as a string, or "{}" when that content is null.
        /// </summary>
        private async Task<string> CallOpenAiAsync(string apiKey, string system, string user, bool strictArraySchema, CancellationToken ct)
        {
            var responseFormat = new
            {
                type = "json_schema",
                json_schema = new
                {
                    name = "defects_response",
                    strict = true,
                    schema = new
                    {
                        type = "object",
                        additionalProperties = false,
                        properties = new
                        {
                            defects = new
                            {
                                type = "array",
                                items = new
                                {
                                    type = "object",
                                    additionalProperties = false,
                                    properties = new
                                    {
                                        defectCode               = new { type = "string"  },
                                        projectID                = new { type = "integer" },
                                        title                    = new { type = "string"  },
                                        description              = new { type = "string"  },
                                        dateReported             = new { type = "string"  },
                                        createdBy                = new { type = "integer" },
                                        reportedBy               = new { type = "integer" },
                                        environmentID            = new { type = "integer" },
                                        defectStatusID           = new { type = "integer" },
                                        defectSeverityID         = new { type = "integer" },
                                        defectPriorityID         = new { type = "integer" },
                                        defectReproducibilityID  = new { type = "integer" },
                                        defectPhaseID            = new { type = "integer" }
                                    },
                                    required = new[]
                                    {
                                        "defectCode","projectID","title","description","dateReported",
                                        "createdBy","reportedBy","environmentID",
                                        "defectStatusID","defectSeverityID","defectPriorityID",
                                        "defectReproducibilityID","defectPhaseID"
                                    }
                                }
                            }
                        },
                        required = new[] { "defects" }
                    }
                }
            };

            // The model name is read from the OpenAIModel app setting, and the fixed default
            // applies only when that key is absent.
            var model = System.Configuration.ConfigurationManager.AppSettings["OpenAIModel"] ?? "gpt-5.1";

            var req = new
            {
                model          = model,
                messages       = new object[]
                {
                    new { role = "system", content = system },
                    new { role = "user",   content = user   }
                },
                response_format = responseFormat
            };

            using var requestMessage = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/chat/completions");
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            requestMessage.Content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");

            Log("Sending HTTP request to OpenAI…");
            // ResponseHeadersRead returns once headers arrive, and the next line reads the full
            // body with the same cancellation token.
            using var resp = await _http.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            Log($"OpenAI HTTP response status: {(int)resp.StatusCode} {resp.ReasonPhrase}");

            // On a non-success status the body is reduced to the API's error message where
            // possible and rethrown as InvalidOperationException, so this is not retried or
            // treated as zero defects.
            if (!resp.IsSuccessStatusCode)
            {
                var friendly = ExtractOpenAiError(body);
                Log("OpenAI error: " + friendly);
                throw new InvalidOperationException($"OpenAI API error {(int)resp.StatusCode}: {friendly}");
            }

            // GetProperty and the [0] index throw when choices, message or content is missing, so
            // an unexpected success body surfaces as an exception from AnalyzeAsync.
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString() ?? "{}";
        }

        // ---------- helpers ----------
        private static List<DefectRecord>? TryExtractDefects(string content)
        {
            // First try a bare top-level array; this returns true for "[]" with an empty list.
            if (TryDeserializeArray(content, out var direct)) return direct;
            // Next take the first balanced [...] anywhere in the text. For a schema-shaped object
            // like {"defects":[...]} this is usually the defects array itself, so the wrapper step
            // is often not reached.
            var firstArray = ExtractFirstJsonArray(content);
            if (TryDeserializeArray(firstArray, out var fromFirst)) return fromFirst;
            // Last, parse the text as a JSON object or string and look inside known wrapper
            // properties. Null means all three strategies failed.
            if (TryDeserializeFromObjectOrString(content, out var fromWrapper)) return fromWrapper;

            return null;
        }

        /// <summary>
        /// Returns true only when the first non-whitespace character is '[' and deserialization
        /// yields a non-null list. Property names match case-insensitively, and any exception
        /// becomes false.
        /// </summary>
        private static bool TryDeserializeArray(string json, out List<DefectRecord>? result)
        {
            result = null;
            try
            {
                // An empty or all-whitespace string passes this scan; it then fails in
                // Deserialize, and the catch returns false.
                foreach (var ch in json)
                {
                    if (!char.IsWhiteSpace(ch) && ch != '[')
                        return false;

                    if (ch == '[')
                        break;
                }

                var list = JsonSerializer.Deserialize<List<DefectRecord>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (list is not null)
                {
                    result = list;
                    return true;
                }
            }
            catch
            {
                // ignore; caller will try other strategies
            }

            return false;
        }

        /// <summary>
        /// Returns the first top-level [...] span found by bracket depth counting, "[]" for null or
        /// blank input, and an empty string when no closing bracket brings depth back to zero.
        /// </summary>
        private static string ExtractFirstJsonArray(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "[]";

            // For fenced output such as ```json ... ```, this drops the opening fence line and
            // everything from the last fence on. Text without a newline keeps its opening fence.
            if (text.StartsWith("```"))
            {
                var firstLineEnd = text.IndexOf('\n');
                if (firstLineEnd >= 0)
                    text = text[(firstLineEnd + 1)..];
                var lastFence = text.LastIndexOf("```", StringComparison.Ordinal);
                if (lastFence > 0)
                    text = text[..lastFence];
            }

            // start marks the '[' that opened depth 1. For "x [1,[2]] y" the span "[1,[2]]" is
            // returned at the ']' that returns depth to 0.
            int depth = 0, start = -1;
            for (int i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (ch == '[')
                {
                    if (depth == 0)
                        start = i;
                    depth++;
                }
                else if (ch == ']')
                {
                    depth--;
                    if (depth == 0 && start >= 0)
                        return text.Substring(start, i - start + 1);
                }
            }

            // The empty string makes the following TryDeserializeArray fail rather than succeed
            // with an empty list.
            return string.Empty;
        }

        /// <summary>
        /// Handles two root shapes. For an object it tries "defects", then each fallback key, then
        /// "content"; for a JSON string root it parses the string's own text. Any parse or
        /// deserialize exception anywhere returns false.
        /// </summary>
        private static bool TryDeserializeFromObjectOrString(string json, out List<DefectRecord>? result)
        {
            result = null;

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                switch (root.ValueKind)
                {
                    case JsonValueKind.Object:
                    {
                        // If "defects" exists but yields nothing usable, the search continues with
                        // the fallback keys instead of stopping.
                        if (root.TryGetProperty("defects", out var defectsProp))
                        {
                            if (defectsProp.ValueKind == JsonValueKind.Array)
                            {
                                var rawArr = defectsProp.GetRawText();
                                var list = JsonSerializer.Deserialize<List<DefectRecord>>(rawArr, new JsonSerializerOptions
                                {
                                    PropertyNameCaseInsensitive = true
                                });
                                if (list is not null)
                                {
                                    result = list;
                                    return true;
                                }
                            }
                            else if (defectsProp.ValueKind == JsonValueKind.String)
                            {
                                var inner = defectsProp.GetString() ?? "";
                                if (TryDeserializeArray(inner, out var fromStr))
                                {
                                    result = fromStr;
                                    return true;
                                }
                                var arr = ExtractFirstJsonArray(inner);
                                if (TryDeserializeArray(arr, out var fromStrExtracted))
                                {
                                    result = fromStrExtracted;
                                    return true;
                                }
                            }
                        }

                        // Keys are tried in this order and the first that yields a list wins, so
                        // "data" takes precedence over "items" when both are present.
                        string[] keys = { "data", "items", "results", "output", "records", "value", "array" };
                        foreach (var k in keys)
                        {
                            if (root.TryGetProperty(k, out var alt))
                            {
                                if (alt.ValueKind == JsonValueKind.Array)
                                {
                                    var list = JsonSerializer.Deserialize<List<DefectRecord>>(alt.GetRawText(), new JsonSerializerOptions
                                    {
                                        PropertyNameCaseInsensitive = true
                                    });
                                    if (list is not null)
                                    {
                                        result = list;
                                        return true;
                                    }
                                }
                                else if (alt.ValueKind == JsonValueKind.String)
                                {
                                    var inner = alt.GetString() ?? "";
                                    if (TryDeserializeArray(inner, out var fromStr))
                                    {
                                        result = fromStr;
                                        return true;
                                    }
                                    var arr = ExtractFirstJsonArray(inner);
                                    if (TryDeserializeArray(arr, out var fromStrExtracted))
                                    {
                                        result = fromStrExtracted;
                                        return true;
                                    }
                                }
                            }
                        }

                        // Covers an object whose "content" property holds the defects JSON as
                        // escaped text.
                        if (root.TryGetProperty("content", out var contentProp) &&
                            contentProp.ValueKind == JsonValueKind.String)
                        {
                            var inner = contentProp.GetString() ?? "";
                            if (TryDeserializeArray(inner, out var fromStr))
                            {
                                result = fromStr;
                                return true;
                            }
                            var arr = ExtractFirstJsonArray(inner);
                            if (TryDeserializeArray(arr, out var fromStrExtracted))
                            {
                                result = fromStrExtracted;
                                return true;
                            }
                        }

                        break;
                    }
                    // A root that is a JSON string, i.e. the array serialized inside quotes, is
                    // unwrapped and parsed with the same two array strategies.
                    case JsonValueKind.String:
                    {
                        var s = root.GetString() ?? "";
                        if (TryDeserializeArray(s, out var fromStr))
                        {
                            result = fromStr;
                            return true;
                        }
                        var arr = ExtractFirstJsonArray(s);
                        if (TryDeserializeArray(arr, out var fromStrExtracted))
                        {
                            result = fromStrExtracted;
                            return true;
                        }
                        break;
                    }
                }
            }
            catch
            {
                // fall through
            }

            return false;
        }

        /// <summary>
        /// Returns error.message when present, the raw error object when it has no message, and the
        /// whole body when it is not JSON or has no "error" property.
        /// </summary>
        private static string ExtractOpenAiError(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    if (err.TryGetProperty("message", out var msg))
                        return msg.GetString() ?? body;
                    return err.GetRawText();
                }
            }
            catch { }
            return body;
        }

        // ===== API key discovery =====
        private static string? GetOpenAiKey(out string lookedForFilePath)
        {
            // The ?? chain moves on only when a lookup returns null, checking the process scope,
            // then the user scope, then the machine scope.
            var apiKey = Environment.GetEnvironmentVariable("OPENAI_API_KEY")
                        ?? Environment.GetEnvironmentVariable("OPENAI_API_KEY", EnvironmentVariableTarget.User)
                        ?? Environment.GetEnvironmentVariable("OPENAI_API_KEY", EnvironmentVariableTarget.Machine);

            var exeDir  = AppDomain.CurrentDomain.BaseDirectory;
            var filePath = Path.Combine(exeDir, "OpenAI.settings.json");
            lookedForFilePath = filePath;

            // The settings file is read only when no usable key came from the environment. Its
            // "apiKey" property is used, and a missing file, bad JSON or non-string value leaves
            // the key null, or throws silently into the catch.
            if (string.IsNullOrWhiteSpace(apiKey) && File.Exists(filePath))
            {
                try
                {
                    var json = File.ReadAllText(filePath);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("apiKey", out var keyProp))
                        apiKey = keyProp.GetString();
                }
                catch { /* ignore */ }
            }

            return apiKey;
        }
    }
}
