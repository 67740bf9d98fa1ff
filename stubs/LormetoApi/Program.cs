// Stand-in for the LORMETO API: a small working replacement, not the real server. It serves the
// routes that the LorsaNo app calls, from seed.json beside it, in the ServiceResponse<T> shape that
// the app reads (success, message, data, statusCode), and keeps submissions in memory.
// It listens at https://localhost:7281 (the address the app names) unless --urls gives another.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LormetoApi;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("https://localhost:7281");
        var app = builder.Build();

        var seed = JsonSerializer.Deserialize<Seed>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!;
        Company? FindCompany(int companyId) => seed.Companies.FirstOrDefault(c => c.CompanyID == companyId);
        bool IsProjectOf(int companyId, int projectId) =>
            FindCompany(companyId)?.Projects.Any(p => p.ProjectID == projectId) == true;

        var store = new object();
        var defects = new List<(int Id, int CompanyID, DefectIn Defect)>();
        var testCases = new List<(int Id, string Code, TestCaseIn TestCase)>();

        app.MapPost("/LORMETO/Registration/SignIn", (SignInIn body) =>
        {
            foreach (var c in seed.Companies)
            {
                var u = c.Users.FirstOrDefault(u =>
                    string.Equals(u.EmailID, body.EmailID?.Trim(), StringComparison.OrdinalIgnoreCase) && u.Password == body.Password);
                if (u != null)
                    return Reply(new { u.UserID, u.FirstName, u.LastName, u.RoleType, u.RoleID, c.CompanyName, c.CompanyID });
            }
            return Reply(null, "Invalid Email ID or Password.", StatusCodes.Status401Unauthorized);
        });

        app.MapGet("/LORMETO/Projects/GetProjectDDL", (int companyID) =>
            Reply((FindCompany(companyID)?.Projects ?? [])
                .Select(p => new { p.ProjectID, p.ProjectCode, p.ProjectName })));

        app.MapGet("/LORMETO/Environment/GetEnvironmentDDL", (int companyID, int projectID) =>
            Reply(FindCompany(companyID)?.Projects.FirstOrDefault(p => p.ProjectID == projectID)?.Environments ?? []));

        app.MapPost("/LORMETOAgent/LORMETOAgent/GetDefectMasters", (CompanyIn body) =>
            Reply(FindCompany(body.CompanyID)?.DefectMasters ?? new DefectMasters()));

        app.MapPost("/LORMETOAgent/LORMETOAgent/GetTestCaseMasters", (CompanyIn body) =>
            Reply(FindCompany(body.CompanyID)?.TestCaseMasters ?? new TestCaseMasters()));

        app.MapPost("/LORMETO/Defects/SubmitAIGeneratedDefects", (SubmitDefectsIn body) =>
        {
            int inserted = 0, skipped = 0;
            var ids = new List<int>();
            var errors = new List<object>();
            lock (store)
            {
                for (var i = 0; i < body.Defects.Count; i++)
                {
                    var d = body.Defects[i];
                    if (string.IsNullOrWhiteSpace(d.Title))
                        errors.Add(new { Index = i, Message = "Title is required." });
                    else if (!IsProjectOf(body.CompanyID, d.ProjectID))
                        errors.Add(new { Index = i, Message = $"Project {d.ProjectID} is not a project of company {body.CompanyID}." });
                    else if (!string.IsNullOrWhiteSpace(d.DefectCode) &&
                             defects.Any(x => x.CompanyID == body.CompanyID && x.Defect.DefectCode == d.DefectCode))
                        skipped++;
                    else
                    {
                        var id = defects.Count + 1;
                        defects.Add((id, body.CompanyID, d));
                        ids.Add(id);
                        inserted++;
                    }
                }
            }
            return Reply(new { Inserted = inserted, Skipped = skipped, DefectIDs = ids, Errors = errors });
        });

        app.MapPost("/LORMETOAgent/LORMETOAgent/SubmitAIGeneratedTestCases", (TestCaseIn body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Title))
                return Reply(null, "Title is required.", StatusCodes.Status400BadRequest);
            if (body.Steps is not { Count: > 0 })
                return Reply(null, $"Test case '{body.Title}' has no steps. At least one step is required.", StatusCodes.Status400BadRequest);
            if (!IsProjectOf(body.CompanyID, body.ProjectID))
                return Reply(null, $"Project {body.ProjectID} is not a project of company {body.CompanyID}.", StatusCodes.Status400BadRequest);

            body.TestCaseStatusID ??= FindCompany(body.CompanyID)?.TestCaseMasters?.TestCaseStatus.FirstOrDefault()?.Id;
            lock (store)
            {
                var id = testCases.Count + 1;
                var code = $"TC-{id:D5}";
                testCases.Add((id, code, body));
                return Reply(new { TestCaseID = id, TestCaseCode = code, body.TestCaseStatusID });
            }
        });

        return app;
    }

    private static IResult Reply(object? data, string? message = null, int status = StatusCodes.Status200OK) =>
        Results.Json(new { Success = status == StatusCodes.Status200OK, Message = message, Data = data, StatusCode = status },
            statusCode: status);
}

public sealed record Seed(List<Company> Companies);

public sealed record Company(int CompanyID, string CompanyName, List<User> Users, List<Project> Projects,
    DefectMasters? DefectMasters, TestCaseMasters? TestCaseMasters);

public sealed record User(int UserID, string EmailID, string Password, string FirstName, string? LastName,
    int RoleID, string RoleType);

public sealed record Project(int ProjectID, string ProjectCode, string ProjectName, List<ProjectEnvironment> Environments);

public sealed record ProjectEnvironment(int EnvironmentID, string EnvironmentCode, string EnvironmentName);

public sealed record Item(int Id, string Name);

public sealed class DefectMasters
{
    public List<Item> DefectStatuses { get; set; } = [];
    public List<Item> DefectSeverities { get; set; } = [];
    public List<Item> DefectPriorities { get; set; } = [];
    public List<Item> DefectReproducibilities { get; set; } = [];
    public List<Item> DefectPhases { get; set; } = [];
}

public sealed class TestCaseMasters
{
    public List<Item> TestCaseStatus { get; set; } = [];
    public List<Item> TestCasePriority { get; set; } = [];
}

public sealed record SignInIn(string? EmailID, string? Password);

public sealed record CompanyIn(int CompanyID);

public sealed record SubmitDefectsIn(int CompanyID, int ImportedBy, List<DefectIn> Defects);

// The fields the stand-in checks; the rest of each submitted row is kept as it came.
public sealed class DefectIn
{
    public int ProjectID { get; set; }
    public string? DefectCode { get; set; }
    public string? Title { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Rest { get; set; }
}

public sealed class TestCaseIn
{
    public int CompanyID { get; set; }
    public int ProjectID { get; set; }
    public string? Title { get; set; }
    public int? TestCaseStatusID { get; set; }
    public List<JsonElement>? Steps { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? Rest { get; set; }
}
