/*
 * Checks the server sizing helpers. The calculator adds fixed amounts for Valkey, its workers and
 * Docling to a base minimum and a base recommendation. The history analyzer turns the CPU, memory
 * and disk usage series into recommendations for a bigger server. CPU advice needs seven days of
 * history, whereas the disk case below gets a recommendation from current usage with no intervals
 * at all.
 */
using Selrevia.Core.Deployment;

namespace Selrevia.Core.Tests;

public sealed class ServerResourceTests
{
    [Fact]
    public void CalculatorAddsValkeyWorkersAndDoclingToTheBase()
    {
        var requirements = ServerResourceCalculator.Calculate(
            valkeyEnabled: true, workerCount: 3, doclingEnabled: true, doclingMemoryMib: 4096);

        // Minimum: 3 workers + 1 CPU; 2048 base + 512 Valkey + 3 * 1024 workers + 4096 Docling MiB;
        // 10240 base + 5120 Docling disk.
        Assert.Equal(new ServerResourceRequirement(4, 9728, 15360), requirements.Minimum);
        // Recommended: Docling's 8 CPUs; 4096 base + 2 extra workers + 8192 Docling MiB;
        // 20480 base + 5120 + 5120 Docling disk.
        Assert.Equal(new ServerResourceRequirement(8, 14336, 30720), requirements.Recommended);
    }

    [Fact]
    public void CalculatorRefusesADoclingMemoryThatIsNotAWholeGibibyte()
    {
        var exception = Assert.Throws<ArgumentOutOfRangeException>(() => ServerResourceCalculator.Calculate(
            valkeyEnabled: false, workerCount: 1, doclingEnabled: true, doclingMemoryMib: 5000));

        // 5000 MiB is not a multiple of 1024, and the reported parameter name is memoryMib rather
        // than the calculator's own doclingMemoryMib.
        Assert.Equal("memoryMib", exception.ParamName);
    }

    [Fact]
    public void SustainedCpuPressureRecommendsMoreCpusOnlyWithSevenDaysOfHistory()
    {
        // Builds the same input for any number of days, so the two analyses below differ only in
        // the length of history.
        static ServerResourceHistoryInput Input(int days)
        {
            // Each day 5000 of 86400 seconds are above the threshold: 5.8%, above the 5% limit.
            var busy = new ResourceHistorySeries(50, 80,
                Enumerable.Repeat(new ResourceHistoryInterval(70, 95, 86_400, 5_000), days).ToArray());
            var quiet = new ResourceHistorySeries(40, 80,
                Enumerable.Repeat(new ResourceHistoryInterval(40, 50, 86_400, 0), days).ToArray());
            var none = new ResourceHistorySeries(0, 0, []);
            // The server has 4 CPUs, 8192 MiB of memory and 102400 MiB (100 GiB) of disk, and only
            // the CPU series is busy.
            return new ServerResourceHistoryInput(4, 8192, 102_400, busy, quiet, quiet, none, none, 10);
        }

        var sevenDays = ServerResourceHistoryAnalyzer.Analyze(Input(7));
        var sixDays = ServerResourceHistoryAnalyzer.Analyze(Input(6));

        Assert.True(sevenDays.SufficientHistoryExists);
        // ceil(4 CPUs * 80% relevant / 65% target) = 5.
        Assert.Equal(5, sevenDays.RecommendedLogicalCpu);
        // Memory stays quiet every day, so no memory recommendation is made.
        Assert.Null(sevenDays.RecommendedMemoryTotalMib);
        Assert.False(sixDays.SufficientHistoryExists);
        // Six days fall short of the seven required, so the CPU recommendation is withheld even
        // though every day is busy.
        Assert.Null(sixDays.RecommendedLogicalCpu);
    }

    [Fact]
    public void DiskAt90PercentRecommendsTheDiskThatBringsUsageTo70Percent()
    {
        var quiet = new ResourceHistorySeries(40, 80, []);
        var full = new ResourceHistorySeries(90, 80, []);
        var none = new ResourceHistorySeries(0, 0, []);

        var analysis = ServerResourceHistoryAnalyzer.Analyze(
            new ServerResourceHistoryInput(4, 8192, 102_400, quiet, quiet, full, none, none, 10));

        // 100 GiB at 90% holds 90 GiB, which is 70% of 128.6 GiB: 129 GiB in all, 29 GiB more.
        Assert.Equal(132_096, analysis.RecommendedDiskTotalMib);
        // Both values are whole GiB: 129 * 1024 = 132096 MiB and 29 * 1024 = 29696 MiB.
        Assert.Equal(29_696, analysis.RecommendedDiskDeltaMib);
    }
}
