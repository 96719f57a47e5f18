// Test helper: IStoreDownloads.cs names IInstallHost, whose file needs the Windows package APIs
// (InstallTargetReader); the tests only need the name.
namespace SybeTix.Services.Downloads;

public interface IInstallHost { }
