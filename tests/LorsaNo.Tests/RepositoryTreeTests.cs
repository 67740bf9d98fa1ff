/*
 * Checks that a scan leaves out .git, bin, obj and node_modules, and that ticks move through the
 * tree: ticking a folder ticks its files, and a folder whose children disagree reads null.
 */
using LorsaNo.Services;

namespace LorsaNo.Tests;

public class RepositoryTreeTests
{
    [Fact]
    public void Scan_skips_ignored_folders_and_ticks_follow_the_tree()
    {
        var dir = StandIns.Repo(("src/A.cs", "a"), ("src/B.cs", "b"), ("README.md", "r"),
                                (".git/HEAD", "h"), ("bin/x.dll", "x"), ("obj/y.json", "y"), ("node_modules/z.js", "z"));
        var scanner = new RepositoryScanner();

        var root = Assert.Single(scanner.Scan(dir));
        Assert.Equal(["README.md", "src"], root.Children.Select(c => c.Name).Order());

        var src = root.Children.Single(c => c.Name == "src");
        src.IsChecked = true;
        Assert.All(src.Children, f => Assert.True(f.IsChecked));
        // Null because src is ticked while README.md is not.
        Assert.Null(root.IsChecked);

        src.Children.Single(c => c.Name == "B.cs").IsChecked = false;
        Assert.Null(src.IsChecked);
        Assert.Equal([Path.Combine(dir, "src", "A.cs")], scanner.EnumerateSelectedFiles(root));
    }
}
