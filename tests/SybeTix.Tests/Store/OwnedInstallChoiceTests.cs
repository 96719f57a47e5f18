using SybeTix.Services.Downloads;
using SybeTix.Services.StoreAccounts;
using Xunit;

namespace SybeTix.Tests.Store;

public class OwnedInstallChoiceTests
{
    [Fact]
    public void EachStoreGoesToItsOwnInstallerAndOnlyAStoreWithoutOneIsHandedOff()
    {
        Assert.Equal(OwnedInstaller.Steam, OwnedInstallChoice.For(StoreProvider.Steam, storeInstalls: false));
        Assert.Equal(OwnedInstaller.Xbox, OwnedInstallChoice.For(StoreProvider.Xbox, storeInstalls: false));
        Assert.Equal(OwnedInstaller.Store, OwnedInstallChoice.For(StoreProvider.Epic, storeInstalls: true));

        // Epic without its downloader registered: the Epic launcher is asked to install.
        Assert.Equal(OwnedInstaller.Handoff, OwnedInstallChoice.For(StoreProvider.Epic, storeInstalls: false));
        Assert.Equal(new[] { "com.epicgames.launcher://apps/Fn%3AX?action=install" },
            OwnedInstallChoice.HandoffLinks(StoreProvider.Epic, "Fn:X"));
        Assert.Empty(OwnedInstallChoice.HandoffLinks(StoreProvider.Local, "x"));
    }
}
