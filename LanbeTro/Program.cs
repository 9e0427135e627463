using System;

internal static class Program
{
    [STAThread]
    private static int Main() => PublicInstaller.Run();
}
