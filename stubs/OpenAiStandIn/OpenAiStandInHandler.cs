// Stand-in for OpenAI's chat completions: a language model can't be rebuilt, so this plain
// HttpMessageHandler, handed to OpenAiDefectService or OpenAiTestCaseService as their HttpClient's
// handler, answers their POST as they read it. It gives one defect or test case for each
// "--- FILE: path" block of the user message, its text made from that file's name and first line,
// and its IDs the first row of each master table that the prompt lists.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OpenAiStandIn;

public sealed class OpenAiStandInHandler : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { Length: > 0 } })
            return Answer(HttpStatusCode.Unauthorized,
                new { error = new { message = "You didn't provide an API key (Authorization: Bearer KEY).", type = "invalid_request_error" } });

        using var doc = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        var schema = root.GetProperty("response_format").GetProperty("json_schema").GetProperty("name").GetString();
        var user = root.GetProperty("messages").EnumerateArray()
            .Last(m => m.GetProperty("role").GetString() == "user").GetProperty("content").GetString() ?? "";

        // "LabelID (ID → Name):" then "- 1: Name" rows, as BuildMastersBlock writes them: keep each first ID.
        var masters = Regex.Matches(user, @"^\s*(\w+) \(ID → Name\):\s*^\s*- (-?\d+):", RegexOptions.Multiline)
            .ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));
        // "--- FILE: path" then the file's text: keep its path, name and first non-blank line.
        var files = Regex.Matches(user, @"^\s*--- FILE: (.+?)\r?$(?=\s*(.*))", RegexOptions.Multiline)
            .Select(m => (Path: m.Groups[1].Value, Name: m.Groups[1].Value.Split('/', '\\')[^1], Line: m.Groups[2].Value.Trim()))
            .ToList();

        object content = schema == "testcases_response"
            ? new
            {
                testcases = files.Select(f => new
                {
                    Title = $"Verify {f.Name}",
                    Description = $"Checks the behaviour that {f.Path} implements, starting at: {f.Line}",
                    Preconditions = $"{f.Name} is deployed to the environment under test.",
                    Postconditions = (string?)null,
                    TestCasePriorityID = masters.TryGetValue("TestCasePriorityID", out var p) ? p : (int?)null,
                    TestCaseStatusID = masters.TryGetValue("TestCaseStatusID", out var s) ? s : (int?)null,
                    AutomationStatusID = (int?)null,
                    EstimatedDurationSecs = 120,
                    Steps = new[]
                    {
                        new { StepNo = 1, Action = $"Open the feature served by {f.Name}.", ExpectedResult = "The feature loads without errors.", TestData = (string?)null, Notes = (string?)null },
                        new { StepNo = 2, Action = $"Exercise: {f.Line}", ExpectedResult = "The result matches what the code states.", TestData = (string?)null, Notes = (string?)f.Path }
                    }
                })
            }
            : new
            {
                defects = files.Select(f => new
                {
                    defectCode = "AI-" + Path.GetFileNameWithoutExtension(f.Name).ToUpperInvariant(),
                    projectID = 0,
                    title = $"Unchecked input in {f.Name}",
                    description = $"{f.Path}: the code starting at \"{f.Line}\" does not validate its input.",
                    dateReported = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                    createdBy = 0,
                    reportedBy = 0,
                    environmentID = 0,
                    defectStatusID = masters.GetValueOrDefault("DefectStatusID"),
                    defectSeverityID = masters.GetValueOrDefault("DefectSeverityID"),
                    defectPriorityID = masters.GetValueOrDefault("DefectPriorityID"),
                    defectReproducibilityID = masters.GetValueOrDefault("DefectReproducibilityID"),
                    defectPhaseID = masters.GetValueOrDefault("DefectPhaseID")
                })
            };

        return Answer(HttpStatusCode.OK, new
        {
            id = "chatcmpl-standin",
            @object = "chat.completion",
            model = root.GetProperty("model").GetString(),
            choices = new[]
            {
                new { index = 0, message = new { role = "assistant", content = JsonSerializer.Serialize(content) }, finish_reason = "stop" }
            }
        });
    }

    private static HttpResponseMessage Answer(HttpStatusCode status, object body) =>
        new(status) { Content = JsonContent.Create(body) };
}
