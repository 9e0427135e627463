namespace DorriNo.PublicInstaller.Core.Tests;

public class InstallerStreamCopyTests
{
    private static readonly byte[] Source = Enumerable.Range(0, 300 * 1024).Select(index => (byte)(index * 7)).ToArray();

    [Fact]
    public void CopiesEveryByteAndReportsRunningTotals()
    {
        var destination = new MemoryStream();
        var reports = new List<long>();

        var copied = InstallerStreamCopy.Copy(new MemoryStream(Source), destination, reports.Add, CancellationToken.None);

        Assert.Equal(Source.Length, copied);
        Assert.Equal(Source, destination.ToArray());
        Assert.Equal([128 * 1024, 256 * 1024, 300 * 1024], reports);
    }

    [Fact]
    public void StopsBeforeTheNextWriteOnceCancelled()
    {
        var destination = new MemoryStream();
        using var cancellation = new CancellationTokenSource();

        Assert.Throws<OperationCanceledException>(() =>
            InstallerStreamCopy.Copy(new MemoryStream(Source), destination, _ => cancellation.Cancel(), cancellation.Token));

        Assert.Equal(128 * 1024, destination.Length);
    }
}
