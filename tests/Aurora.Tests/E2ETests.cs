/*
 * Runs the command-line end-to-end check through E2ETest.RunAsync against the stubs. A vanilla
 * 1.20.1 install and launch must return 0 and write a report that shows a successful start and a
 * passing result. An unknown version must return 1.
 */
using Aurora.App.Services;

namespace Aurora.Tests;

[Collection("Stubs")]
public class E2ETests
{
    public E2ETests(StubFixture stubs) { }

    [Fact]
    public async Task CommandLineCheckInstallsBuildsAndLaunchesTheGame()
    {
        var root = Path.Combine(Path.GetTempPath(), "aurora-e2e-" + Guid.NewGuid().ToString("N"));
        try
        {
            Assert.Equal(0, await E2ETest.RunAsync(new[] { "e2e", "1.20.1", "vanilla", "launch", "--out=" + root }));
            var report = File.ReadAllText(Path.Combine(root, "e2e-report.txt"));
            Assert.Contains("游戏进程已输出初始化日志：启动成功", report);
            Assert.Contains("==== 结果：通过 ====", report);

            Assert.Equal(1, await E2ETest.RunAsync(new[] { "e2e", "0.0-missing", "--out=" + root }));
        }
        finally
        {
            // Cleanup ignores an IOException, so a file that is still locked does not fail the
            // test.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
