using LorsaNo.Models;
using LorsaNo.Services;

namespace LorsaNo.Tests;

/// <summary>The Generate jobs, joined as MainViewModel joins them: tree, masters, OpenAI service.</summary>
public class JobTests : WithOpenAiKey
{
    private static List<string> TickSourceFolder()
    {
        var dir = StandIns.Repo(("src/Orders.cs", "public class Orders { }"),
                                ("src/Billing.cs", "public class Billing { }"),
                                ("docs/notes.md", "# Notes"));
        var scanner = new RepositoryScanner();
        var root = scanner.Scan(dir).Single();
        root.Children.Single(c => c.Name == "src").IsChecked = true;
        // Only src is ticked, so docs/notes.md drops out and two paths remain, Orders.cs and
        // Billing.cs, which is where both tests' count of 2 comes from.
        return root.Children.SelectMany(scanner.EnumerateSelectedFiles).ToList();
    }

    [Fact]
    public async Task Generate_defects_gives_a_defect_per_ticked_file_with_master_names()
    {
        var files = TickSourceFolder();
        var masters = await new MasterDataService(StandIns.ApiUrl).EnsureForCompanyAsync(1);

        var defects = await new OpenAiDefectService(StandIns.OpenAi()).AnalyzeAsync("Find defects", files, masters);

        Assert.Equal(2, defects.Count);
        Assert.All(files, f => Assert.Contains(defects, d => d.Description.Contains(f)));
        Assert.All(defects, d =>
        {
            Assert.NotEmpty(masters.StatusName(d.DefectStatusID));
            Assert.NotEmpty(masters.SeverityName(d.DefectSeverityID));
            Assert.NotEmpty(masters.PriorityName(d.DefectPriorityID));
            Assert.NotEmpty(masters.ReproducibilityName(d.DefectReproducibilityID));
            Assert.NotEmpty(masters.PhaseName(d.DefectPhaseID));
        });
    }

    [Fact]
    public async Task Generate_test_cases_gives_a_case_with_steps_per_ticked_file()
    {
        var files = TickSourceFolder();
        var masters = await new TestCaseMasterDataService(StandIns.ApiUrl).EnsureForCompanyAsync(1);

        var cases = await new OpenAiTestCaseService(StandIns.OpenAi()).TC_AnalyzeAsync("Cover the flows", files, masters);

        Assert.Equal(2, cases.Count);
        Assert.All(files, f => Assert.Contains(cases, c => c.Description.Contains(f)));
        Assert.All(cases, c =>
        {
            Assert.NotEmpty(c.Steps);
            Assert.NotEmpty(masters.StatusName(c.TestCaseStatusID!.Value));
            Assert.NotEmpty(masters.PriorityName(c.TestCasePriorityID!.Value));
        });
    }
}
