using System.Diagnostics;

namespace DorriNo.PublicInstaller.Core.Tests;

public class WindowsPowerShellChildProcessTests
{
    private static readonly string PowerShell = Path.Combine(Path.GetTempPath(), "WindowsPowerShell", "v1.0", "powershell.exe");

    [Fact]
    public void PointsModuleSearchAtTheModulesBesidePowerShell()
    {
        var start = new ProcessStartInfo { FileName = PowerShell, UseShellExecute = false };

        var modules = WindowsPowerShellChildProcess.ConfigureModuleSearch(start);

        Assert.Equal(Path.Combine(Path.GetDirectoryName(PowerShell)!, "Modules"), modules);
        Assert.Equal(modules, start.Environment["PSModulePath"]);
    }

    [Theory]
    [InlineData(true, "powershell.exe")]
    [InlineData(false, "pwsh.exe")]
    public void RefusesAShellLaunchOrAnotherProgram(bool useShellExecute, string fileName)
    {
        var start = new ProcessStartInfo { FileName = Path.Combine(Path.GetDirectoryName(PowerShell)!, fileName), UseShellExecute = useShellExecute };

        Assert.Throws<ArgumentException>(() => WindowsPowerShellChildProcess.ConfigureModuleSearch(start));
    }
}
