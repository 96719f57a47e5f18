using System.Threading.Tasks;
using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix.Services.Downloads;

/// <summary>
/// What the service needs of whatever is on screen for a target choice.
/// </summary>
public interface IInstallHost
{
    string Title { get; }
    Task<InstallTargetReader.Target> ChooseDriveAsync(InstallTargetChoice choice);
    void SetChecking(bool checking);
    /// <summary>
    /// Takes a resource key, not display text.
    /// </summary>
    void ShowMessage(string resourceKey);
}
