/*
 * Packs the text of chosen files into one prompt, asks the OpenAI chat completions endpoint for
 * structured test cases, and turns the reply into TestCaseRecord objects. TC_AnalyzeAsync drives
 * the flow: it resolves an API key, builds the file pack and the master-table text, then calls
 * CallOpenAiAsync with a strict prompt. Only if that yields no test cases does it call again with
 * a relaxed prompt. Each reply goes through TryExtractTestCases, which tries several reply shapes
 * in turn using the array, slice and wrapper helpers. The HttpClient and progress logger given to
 * the constructor are shared by every call on the instance.
 */
using System.IO;
using System.Net.Http;
using System.Text;
// Configuration + JSON:
using System.Configuration;

using System.Text.Json;
using System.Text.Json.Serialization;
using LorsaNo.Models;
using System.Net.Http.Headers;


namespace LorsaNo.Services;

public sealed class OpenAiTestCaseService
{
    private readonly HttpClient _http;
    private readonly IProgress<string>? _log;
    /// <summary>
    /// Per-file cap: a longer file is cut to its first 40,000 characters before it is packed, so
    /// one huge file cannot use up the total budget by itself.
    /// </summary>
    private const int MaxCharsPerFile = 40_000;
    /// <summary>
    /// Cap on the whole pack, measured in chunk length (header line, text and trailing blank line
    /// together); the first chunk that would go past it ends packing for all later files.
    /// </summary>
    private const int MaxTotalChars = 250_000;

    public OpenAiTestCaseService(HttpClient? httpClient = null, IProgress<string>? logger = null)
    {
        _http = httpClient ?? new HttpClient();
        // The ten-minute timeout is also set on a caller-supplied client, and HttpClient rejects
        // Timeout changes once it has started sending requests, so a client passed in must not
        // have been used yet.
        _http.Timeout = TimeSpan.FromMinutes(10);
        _log = logger;
    }

    /// <summary>
    /// With no logger supplied, progress messages are simply dropped.
    /// </summary>
    private void Log(string msg) => _log?.Report(msg);

    /// <summary>
    /// Convenience overload with no master tables, so the prompt carries the fallback note from
    /// BuildMastersBlock instead of ID lists.
    /// </summary>
    public Task<IReadOnlyList<TestCaseRecord>> TC_AnalyzeAsync(
        string basePrompt,
        IEnumerable<string> filePaths,
        CancellationToken ct = default) => TC_AnalyzeAsync(basePrompt, filePaths, null, ct);

    /// <summary>
    /// Returns the strict-pass results when they are non-empty, otherwise the relaxed-pass results,
    /// otherwise an empty list; a missing key or an HTTP error from either pass surfaces as
    /// InvalidOperationException.
    /// </summary>
    public async Task<IReadOnlyList<TestCaseRecord>> TC_AnalyzeAsync(
       string basePrompt,
       IEnumerable<string> filePaths,
       TestCaseMasterData? masters,
       CancellationToken ct = default)
    {
        Log("Preparing OpenAI test case analysis…");

        // lookedPath is filled even when the key is found, so the exception below can tell the
        // user where the settings file was expected.
        var apiKey = GetOpenAiKey(out var lookedPath);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Log("No OpenAI API key found.");
            throw new InvalidOperationException(
                "OPENAI_API_KEY environment variable or settings file is not set. Also looked for: " + lookedPath);
        }

        var pack = new StringBuilder();
        int charCount = 0;
        int packedFiles = 0;

        // Only the first 300 paths are considered; an unreadable file is logged and skipped, and
        // it uses none of the character budget.
        foreach (var path in filePaths.Take(300))
        {
            string text;
            try { text = File.ReadAllText(path); }
            catch { Log("Skipping unreadable file: " + path); continue; }

            if (text.Length > MaxCharsPerFile)
            {
                Log($"Truncating large file to {MaxCharsPerFile} chars: {path}");
                // Keeps indices 0 to 39,999, so the truncated text is exactly MaxCharsPerFile
                // long.
                text = text[..MaxCharsPerFile];
            }

            var chunk = $"--- FILE: {path}\n{text}\n\n";
            // Each chunk is 13 characters plus the path length plus the text length. Example: six
            // files truncated to 40,000 characters with 37-character paths give 40,050 each,
            // 240,300 in total; a seventh such chunk would reach 280,350, so the loop stops there
            // and even smaller later files are left out.
            if (charCount + chunk.Length > MaxTotalChars)
            {
                Log("Reached MaxTotalChars limit; remaining files are not included in this call.");
                break;
            }

            pack.Append(chunk);
            charCount += chunk.Length;
            packedFiles++;
        }

        Log($"Packed {packedFiles} file(s), {charCount} characters for OpenAI.");

        try
        {
            // Writes the exact pack next to the executable for inspection; any failure is
            // swallowed so it can never stop the analysis.
            var debugPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testcase_prompt_pack_debug.txt");
            File.WriteAllText(debugPath, pack.ToString());
            Log("Wrote test case prompt pack debug file: " + debugPath);
        }
        catch { }

        // Built once and embedded in the shared user prompt, so both passes see the same ID lists.
        var mastersBlock = BuildMastersBlock(masters);

        // 🔹 PASS A: Strict ELDQ / Test Case “pipeline” analysis
        Log("Calling OpenAI – Pass A (Strict ELDQ test case generation)…");
        var sysStrict =
    """
    You are LORMETO-Intel Test Case Generator (Strict ELDQ Mode).
    You analyze real production code and database access to design high-quality, executable test cases.
    Output MUST be valid JSON matching the schema. No prose, no code fences.

    Your goal:
      - Derive clear, action-oriented test cases that validate core behaviors, data consistency,
        validations, security/authorization, and multi-tenant isolation.
      - Prefer test cases that are grounded in an end-to-end ELDQ flow:
          entrypoint/handler → logic/service → repository/data → SQL/query (when available).

    If there is insufficient evidence for a concrete, executable test case, return an empty set/object as per schema.

    When choosing any ID fields such as:
      - TestCaseStatusID
      - TestCasePriorityID
      - AutomationStatusID
    you MUST only use the IDs and names from the provided master tables. Do NOT invent new values.
    """;

        // Shared by both passes: the relaxed pass appends extra instructions to this text instead
        // of rebuilding it, so the file pack and master block stay identical between calls.
        var userCommon = $"""

    PROMPT (business / testing goal):
    {basePrompt}

    FILES (truncated pack – controllers, services, repositories, SQL, models, etc.):
    {pack}

    {mastersBlock}

    You are generating structured TEST CASES, not defects.

    Each test case must be:
      - Specific: describe what to do and what to verify.
      - Grounded: tied to actual endpoints, methods, parameters, tables, and columns from the code/SQL.
      - Minimal but complete: enough detail that a QA engineer can execute it.

    Design a small set of high-value, diverse test cases that together cover:
      - Happy paths / success flows
      - Validation / error conditions
      - Security / authorization rules
      - Multi-tenant / CompanyID / Environment isolation where relevant
      - Boundary conditions and edge cases for key inputs

    Return ONLY test cases with these fields exactly (matching the JSON schema used by the API):
      Title                (string)  – human-readable test case name
      Description          (string)  – what is being verified and why it matters
      Preconditions        (string?) – any setup, data, or environment required (nullable)
      Postconditions       (string?) – expected state after execution (nullable)

      TestCasePriorityID   (int?)    – must map to one of the provided Priority master rows
      TestCaseStatusID     (int?)    – must map to one of the provided Status master rows
      AutomationStatusID   (int?)    – must map to one of the provided AutomationStatus master rows, if available

      Steps                (array)   – ordered execution steps; each step object must have:
          StepNo           (int)     – 1-based sequence number
          Action           (string)  – what the tester does (including API/URL, payload, UI action, etc.)
          ExpectedResult   (string)  – what should be observed / verified

    IMPORTANT:
      - Use only IDs that exist in the master tables; do not fabricate IDs or names.
      - Do not include any extra top-level fields or commentary.
      - Do NOT wrap the JSON in markdown or code fences.

    """;

        // CallOpenAiAsync throws on a non-success HTTP status, so a failed strict call ends the
        // method without trying the relaxed pass.
        var contentStrict = await CallOpenAiAsync(
            apiKey,
            sysStrict,
            userCommon,
            strictArraySchema: false,
            ct);

        Log($"OpenAI strict pass returned {contentStrict.Length} characters of JSON.");
        var resultStrict = TryExtractTestCases(contentStrict);
        Log(resultStrict != null && resultStrict.Count > 0
            ? $"Strict pass produced {resultStrict.Count} test case(s)."
            : "Strict pass returned 0 test cases.");

        // An empty list is treated the same as an unparsable reply: both fall through to the
        // second pass.
        if (resultStrict != null && resultStrict.Count > 0)
            return resultStrict;

        // 🔹 PASS B: Best-effort, less strict fallback
        Log("Running OpenAI – Pass B (Best-Effort test case generation)…");

        var sysRelaxed =
    """
    You are LORMETO-Intel Test Case Generator (Best-Effort Mode).
    Output MUST be valid JSON matching the schema. No prose, no code fences.

    If full cross-layer ELDQ evidence is unavailable, you MAY design test cases based on:
      - Single-layer logic (e.g., a service method or stored procedure),
      - Clear contracts inferred from method names, parameters, and comments,
    but you must keep them specific and executable, not vague.

    Focus on:
      - Correctness and data consistency
      - Validation rules (required fields, ranges, formats)
      - Security / authorization (role/permission checks, tenant isolation)
      - Idempotency, concurrency or state transitions where visible in code

    Produce 1–10 of the most valuable, diverse test cases if possible; otherwise return an empty set.

    When choosing TestCaseStatusID / TestCasePriorityID / AutomationStatusID,
    you MUST only use the IDs and names from the provided master tables. Do NOT invent new values.
    """;

        // The relaxed user prompt is the common prompt plus a trailing note, paired with the more
        // permissive system prompt above.
        var userRelaxed =
            userCommon +
            """

    If you lack cross-layer evidence, still return the best possible, concrete test cases derived from the visible logic.
    You may optionally add an internal 'rationale' note inside the Description to explain why a scenario matters,
    but do NOT introduce new fields outside the schema.

    Again:
      - Return only JSON as per the schema.
      - Do not wrap in markdown or code fences.

    """;

        var contentRelaxed = await CallOpenAiAsync(
            apiKey,
            sysRelaxed,
            userRelaxed,
            strictArraySchema: false,
            ct);

        Log($"OpenAI best-effort pass returned {contentRelaxed.Length} characters of JSON.");
        var resultRelaxed = TryExtractTestCases(contentRelaxed);
        Log(resultRelaxed != null && resultRelaxed.Count > 0
            ? $"Best-effort pass produced {resultRelaxed.Count} test case(s)."
            : "Best-effort pass returned 0 test cases.");

        // TryExtractTestCases returns null when no shape matched, so callers always receive a
        // list, possibly empty.
        return resultRelaxed ?? new List<TestCaseRecord>();
    }

    /// <summary>
    /// With masters present, writes one "ID → Name" section per non-empty list, each entry as "-
    /// {Id}: {Name}"; a null or empty list is left out entirely, label included, and only the
    /// status and priority lists are written.
    /// </summary>
    private static string BuildMastersBlock(TestCaseMasterData? masters)
    {
        if (masters == null)
        {
            return
                "NOTE: No defect master tables were provided. " +
                "If you choose IDs, keep them consistent and realistic.\n";
        }

        var sb = new StringBuilder();

        void AppendList(string label, IReadOnlyList<SimpleItem> items)
        {
            if (items == null || items.Count == 0) return;

            sb.AppendLine($"{label} (ID → Name):");
            foreach (var i in items)
                sb.AppendLine($"- {i.Id}: {i.Name}");
            sb.AppendLine();
        }

        sb.AppendLine("DEFECT MASTER TABLES (use these exact IDs and names; do NOT invent new values):");

        AppendList("TestCaseStatusID", masters.TestCaseStatus);
        AppendList("TestCasePriorityID", masters.TestCasePriority);

        // TrimEnd removes the blank line that AppendList adds after the last section.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Sends one chat completion request with a strict json_schema response format whose root
    /// object has a required testcases array. Every item property, including the nullable ones and
    /// the step fields TestData and Notes, is listed as required, so the model must emit each key
    /// even when its value is null. Returns the raw message content string for the caller to parse.
    /// </summary>
    private async Task<string> CallOpenAiAsync(
        string apiKey,
        string system,
        string user,
        bool strictArraySchema,
        CancellationToken ct)
    {
        // 1) Structured output schema wrapper
        var responseFormat = new
        {
            type = "json_schema",
            json_schema = new
            {
                name = "testcases_response",
                strict = true,
                schema = new
                {
                    type = "object",
                    additionalProperties = false,
                    properties = new
                    {
                        // ✅ NEW: top-level array root
                        testcases = new
                        {
                            type = "array",
                            items = new
                            {
                                type = "object",
                                additionalProperties = false,
                                properties = new
                                {
                                    Title = new { type = "string" },
                                    Description = new { type = "string" },
                                    Preconditions = new { type = "string", nullable = true },
                                    Postconditions = new { type = "string", nullable = true },
                                    TestCasePriorityID = new { type = "integer", nullable = true },
                                    TestCaseStatusID = new { type = "integer", nullable = true },
                                    AutomationStatusID = new { type = "integer", nullable = true },
                                    EstimatedDurationSecs = new { type = "integer", nullable = true },
                                    Steps = new
                                    {
                                        type = "array",
                                        items = new
                                        {
                                            type = "object",
                                            additionalProperties = false,
                                            properties = new
                                            {
                                                StepNo = new { type = "integer" },
                                                Action = new { type = "string" },
                                                ExpectedResult = new { type = "string" },
                                                TestData = new { type = "string", nullable = true },
                                                Notes = new { type = "string", nullable = true }
                                            },
                                            required = new[] { "StepNo", "Action", "ExpectedResult", "TestData", "Notes" }
                                        }
                                    }
                                },
                                required = new[]
                                {
                                    "Title",
                                    "Description",
                                    "Preconditions",
                                    "Postconditions",
                                    "TestCasePriorityID",
                                    "TestCaseStatusID",
                                    "AutomationStatusID",
                                    "EstimatedDurationSecs",
                                    "Steps"
                                }
                            }
                        }
                    },
                    required = new[] { "testcases" } // ✅ required now
                }
            }
        };

        // 2) Build base request object
        var body = new
        {
            model = ConfigurationManager.AppSettings["OpenAIModel"] ?? "gpt-5.1",
            messages = new object[]
            {
                new { role = "system", content = system },
                new { role = "user",   content = user }
            },
            response_format = responseFormat
        };

        // The body is serialized with default System.Text.Json settings, so property names such as
        // response_format and additionalProperties go out exactly as written; the model name comes
        // from the OpenAIModel app setting with a built-in default.
        using var req = new HttpRequestMessage(
            HttpMethod.Post,
            "https://api.openai.com/v1/chat/completions");

        // The key is sent as a Bearer token on this request only, leaving the shared HttpClient's
        // default headers untouched.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        req.Content = new StringContent(
            JsonSerializer.Serialize(body),
            Encoding.UTF8,
            "application/json");

        Log("Sending HTTP request to OpenAI…");
        // ResponseHeadersRead returns once the headers arrive; the body is then read in full on
        // the next line, still under the same cancellation token.
        using var resp = await _http.SendAsync(
            req,
            HttpCompletionOption.ResponseHeadersRead,
            ct);

        var respStr = await resp.Content.ReadAsStringAsync(ct);
        Log($"OpenAI HTTP response status: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        // Error bodies are reduced to the API's error message where possible and reported with the
        // numeric status code.
        if (!resp.IsSuccessStatusCode)
        {
            var msg = ExtractOpenAiError(respStr);
            Log("OpenAI error: " + msg);
            throw new InvalidOperationException($"OpenAI API error {(int)resp.StatusCode}: {msg}");
        }

        // Expects choices[0].message.content; a missing property or an empty choices array makes
        // GetProperty or the indexer throw. A null content becomes "{}", which later parses to no
        // test cases.
        using var doc = JsonDocument.Parse(respStr);
        return doc.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString() ?? "{}";
    }

    // ---- Robust array parser

    private static List<TestCaseRecord>? TryExtractTestCases(string content)
    {
        // Direct attempt
        if (TryDeserializeArray(content, out var list)) return list;

        // First JSON array
        var arraySlice = ExtractFirstJsonArray(content);
        // For the schema-shaped reply {"testcases":[...]}, the direct attempt fails on the leading
        // '{', and the first balanced bracket slice is the testcases array itself because it is
        // the outermost '['.
        if (TryDeserializeArray(arraySlice, out list)) return list;

        // Nested object or fenced JSON string
        if (TryDeserializeFromObjectOrString(content, out list)) return list;

        // Null means no shape matched; TC_AnalyzeAsync treats it the same as zero test cases.
        return null;
    }

    private static bool TryDeserializeArray(string json, out List<TestCaseRecord>? result)
    {
        // Returns false without throwing unless the first non-whitespace character is '['; a blank
        // string skips the scan, and the deserializer's exception on it is caught below.
        result = null;
        try
        {
            // Avoid throwing when json is not an array payload
            for (int i = 0; i < json.Length; i++)
            {
                var c = json[i];
                if (char.IsWhiteSpace(c)) continue;
                if (c == '[') break;
                return false;
            }

            // Case-insensitive matching lets "title" or "TITLE" bind to Title; a malformed array
            // throws and is caught, leaving result null.
            var list = JsonSerializer.Deserialize<List<TestCaseRecord>>(
                json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (list != null)
            {
                result = list;
                return true;
            }
        }
        catch { }

        return false;
    }

    private static string ExtractFirstJsonArray(string text)
    {
        // Blank input becomes "[]", which deserializes to an empty list, so the caller sees
        // success with zero test cases.
        if (string.IsNullOrWhiteSpace(text)) return "[]";

        // Strip simple ``` fences
        if (text.StartsWith("```"))
        {
            // Fence stripping: for "```json\n[...]\n```" the opening line is dropped, then
            // everything from the last fence on is cut, leaving "[...]\n".
            var firstNewline = text.IndexOf('\n');
            if (firstNewline >= 0) text = text[(firstNewline + 1)..];
            var lastFence = text.LastIndexOf("```", StringComparison.Ordinal);
            if (lastFence > 0) text = text[..lastFence];
        }

        // Bracket depth finds the first balanced array. Example: in "x [1,[2]] y", start is set at
        // index 2, depth goes 1, 2, 1, 0, and at index 8 the slice "[1,[2]]" is returned.
        int depth = 0, start = -1;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '[')
            {
                if (depth == 0) start = i;
                depth++;
            }
            else if (text[i] == ']')
            {
                depth--;
                if (depth == 0 && start >= 0)
                    return text[start..(i + 1)];
            }
        }

        // No balanced array yields an empty string, which TryDeserializeArray rejects through its
        // caught exception.
        return string.Empty;
    }

    /// <summary>
    /// Tries, in order: a testcases property holding an array or a JSON string, then common
    /// container keys, then a content string; or, for a root that is itself a JSON string, the
    /// string's contents. Any parse failure ends in false.
    /// </summary>
    private static bool TryDeserializeFromObjectOrString(string json, out List<TestCaseRecord>? result)
    {
        result = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.ValueKind == JsonValueKind.Object)
            {
                // ✅ IMPORTANT: handle your API wrapper first
                // { "testcases": [ ... ] } or { "testcases": "JSON string" }
                if (root.TryGetProperty("testcases", out var testcasesEl))
                {
                    // The array form is what the requested schema produces.
                    if (testcasesEl.ValueKind == JsonValueKind.Array)
                    {
                        var list = JsonSerializer.Deserialize<List<TestCaseRecord>>(
                            testcasesEl.GetRawText(),
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                        if (list != null) { result = list; return true; }
                    }
                    else if (testcasesEl.ValueKind == JsonValueKind.String)
                    {
                        // A string value is parsed as an array first, then through slice
                        // extraction in case it is fenced or wrapped in text.
                        var inner = testcasesEl.GetString() ?? "";
                        if (TryDeserializeArray(inner, out var parsed)) { result = parsed; return true; }

                        // also attempt slice extraction for fenced / mixed content
                        var slice = ExtractFirstJsonArray(inner);
                        if (TryDeserializeArray(slice, out parsed)) { result = parsed; return true; }
                    }
                }

                // Look for typical container props
                foreach (var key in new[] { "data", "items", "results", "output", "records", "value", "array" })
                {
                    // The first listed key present wins; a present key whose value fails to parse
                    // falls through to the next key.
                    if (root.TryGetProperty(key, out var el))
                    {
                        if (el.ValueKind == JsonValueKind.Array)
                        {
                            var list = JsonSerializer.Deserialize<List<TestCaseRecord>>(
                                el.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                            if (list != null) { result = list; return true; }
                        }
                        else if (el.ValueKind == JsonValueKind.String)
                        {
                            var inner = el.GetString() ?? "";
                            if (TryDeserializeArray(inner, out var parsed)) { result = parsed; return true; }

                            var slice = ExtractFirstJsonArray(inner);
                            if (TryDeserializeArray(slice, out parsed)) { result = parsed; return true; }
                        }
                    }
                }

                // Handles a reply whose content field is itself a string carrying the array.
                if (root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
                {
                    var inner = content.GetString() ?? "";
                    if (TryDeserializeArray(inner, out var parsed)) { result = parsed; return true; }

                    var slice = ExtractFirstJsonArray(inner);
                    if (TryDeserializeArray(slice, out parsed)) { result = parsed; return true; }
                }
            }
            else if (root.ValueKind == JsonValueKind.String)
            {
                // JSON string that itself holds the array
                var inner = root.GetString() ?? "";
                // A root JSON string, such as the whole array encoded as a string, gets the same
                // two-step attempt.
                if (TryDeserializeArray(inner, out var parsed)) { result = parsed; return true; }

                var slice = ExtractFirstJsonArray(inner);
                if (TryDeserializeArray(slice, out parsed)) { result = parsed; return true; }
            }
        }
        catch { }

        return false;
    }

    // ---- keys handling

    private static string? ExtractOpenAiError(string body)
    {
        try
        {
            // Returns error.message when present, else the raw error object, else the whole body
            // when it is not JSON or lacks an error property.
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

    private static string? GetOpenAiKey(out string lookedForFilePath)
    {
        // Checks the process, user and machine scopes in that order; the first non-null value
        // wins.
        var apiKey =
            Environment.GetEnvironmentVariable("OPENAI_API_KEY") ??
            Environment.GetEnvironmentVariable("OPENAI_API_KEY", EnvironmentVariableTarget.User) ??
            Environment.GetEnvironmentVariable("OPENAI_API_KEY", EnvironmentVariableTarget.Machine);

        // Set before the existence check so the out parameter always holds the expected settings
        // path.
        lookedForFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenAI.settings.json");
        if (string.IsNullOrWhiteSpace(apiKey) && File.Exists(lookedForFilePath))
        {
            try
            {
                var json = File.ReadAllText(lookedForFilePath);
                using var doc = JsonDocument.Parse(json);
                // The settings file is read only when no environment variable supplied a key; a
                // missing "apiKey" property or unparsable JSON leaves the key null.
                if (doc.RootElement.TryGetProperty("apiKey", out var keyEl))
                    apiKey = keyEl.GetString();
            }
            catch { }
        }

        return apiKey;
    }
}
