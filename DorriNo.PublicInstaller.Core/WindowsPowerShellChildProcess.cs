using System.Diagnostics;

namespace DorriNo.PublicInstaller.Core;

/// <summary>
/// Configures direct Windows PowerShell launches after an absolute executable
/// path has been validated by the installer's platform-specific caller.
/// </summary>
public static class WindowsPowerShellChildProcess
{
    /// <summary>
    /// Makes PowerShell resolve built-in Microsoft manifests from the verified
    /// image's system Modules directory, independent of inherited or
    /// user-influenced PSModulePath values.
    /// </summary>
    public static string ConfigureModuleSearch(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        // Environment changes only apply when the process is started directly, not through the
        // shell.
        if (startInfo.UseShellExecute)
        {
            throw new ArgumentException(
                "Windows PowerShell must be started directly.", nameof(startInfo));
        }
        // Only a fully qualified path whose file name is powershell.exe (case ignored) is
        // accepted, so the Modules folder is found next to a known executable.
        if (!Path.IsPathFullyQualified(startInfo.FileName) ||
            !string.Equals(
                Path.GetFileName(startInfo.FileName), "powershell.exe",
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "An already verified absolute Windows PowerShell executable is required.",
                nameof(startInfo));
        }

        var modulePath = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(startInfo.FileName))!, "Modules");
        // Replacing PSModulePath outright leaves only the system Modules folder beside the
        // executable, dropping inherited user and program paths.
        startInfo.Environment["PSModulePath"] = modulePath;
        return modulePath;
    }
}
