using System.Runtime.CompilerServices;
using PelteRa.Services.Filesystem;
using PelteRa.Services.Navigation;
using Utilities.DotNet.Services;

namespace PelteRa.Services.Tests;

/// <summary>
/// The recycle bin lives in the user's local application-data folder and the deep-link channel is named per user:
/// the tests' process uses a scratch folder and a channel scope of its own, set before any test touches them.
/// </summary>
internal static class ScratchLocalData
{
    [ModuleInitializer]
    internal static void Redirect()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("peltera-localdata-").FullName);
        Environment.SetEnvironmentVariable("PELTERA_DEEPLINK_SCOPE", Guid.NewGuid().ToString("N"));
    }
}

public sealed class WorkspaceServicesTests
{
    /// <summary>Deleting a project item keeps it in the bin; undoing the delete puts it back where it was.</summary>
    [Fact]
    public void RecycleBin_KeepsADeletedItemAndRestoresIt()
    {
        using var copy = new WorkingCopy(init: false);
        File.WriteAllText(copy.PathOf("doc.strdoc"), "<Root />");
        var bin = ServiceProvider.GetGlobalService<IRecycleBinManager>();

        var handle = bin.Delete(copy.PathOf("doc.strdoc"));
        Assert.False(File.Exists(copy.PathOf("doc.strdoc")));
        bin.Restore(handle);

        Assert.Equal("<Root />", File.ReadAllText(copy.PathOf("doc.strdoc")));
    }

    /// <summary>A second instance cannot own the channel, so it hands its link to the first, which receives it.</summary>
    [Fact]
    public async Task DeepLinkChannel_HandsALinkFromASecondInstanceToTheFirst()
    {
        var received = new TaskCompletionSource<string>();
        using var first = new DeepLinkChannel();
        using var second = new DeepLinkChannel();
        Assert.True(first.TryAcquire(link => received.TrySetResult(link)));

        Assert.False(second.TryAcquire(_ => { }));
        Assert.True(DeepLinkChannel.TrySend("peltera://open?doc=P/doc.strdoc", TimeSpan.FromSeconds(5)));

        Assert.Equal("peltera://open?doc=P/doc.strdoc", await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
