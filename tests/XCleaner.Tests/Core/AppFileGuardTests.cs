/*
 * Checks how AppFileGuard.Inspect sorts paths for an app installed under /opt/Demo/, given two
 * executable paths. Named executables are entry points, libraries and deps files are runtime
 * files, cache contents and data files are deletable, and a .dll outside the install or an empty
 * path come back as runtime files.
 */
using XCleaner.Core;

namespace XCleaner.Tests.Core;

public sealed class AppFileGuardTests
{
    [Theory]
    [InlineData("/opt/Demo/demo.exe", AppFileVerdict.EntryPoint)]
    [InlineData("/opt/Demo/uninst.exe", AppFileVerdict.EntryPoint)]
    [InlineData("/opt/Demo/core.dll", AppFileVerdict.RuntimeFile)]
    [InlineData("/opt/Demo/Demo.Core.deps.json", AppFileVerdict.RuntimeFile)]
    [InlineData("/opt/Demo/Cache/blob.js", AppFileVerdict.Deletable)] // a disposable folder outranks the extension
    [InlineData("/other/cache/x.dll", AppFileVerdict.RuntimeFile)] // ... only inside the install
    [InlineData("/opt/Demo/data.db", AppFileVerdict.Deletable)]
    [InlineData("", AppFileVerdict.RuntimeFile)]
    public void Inspect_SortsFilesOfAnApp(string path, AppFileVerdict expected)
    {
        // The first executable path is passed with quotes around it, yet demo.exe is still
        // expected as an entry point.
        var check = AppFileGuard.Inspect(path, "/opt/Demo/", "\"/opt/Demo/demo.exe\"", "/opt/Demo/uninst.exe");

        Assert.Equal(expected, check.Verdict);
    }
}
