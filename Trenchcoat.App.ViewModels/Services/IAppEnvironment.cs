namespace Trenchcoat.App.ViewModels.Services;

/// <summary>
/// Real platform identity the Settings screen reports — which device, where the contact
/// store lives, and this build's version.
/// </summary>
public interface IAppEnvironment
{
    /// <summary>The running form factor.</summary>
    string Device { get; }

    /// <summary>Where this platform keeps its contacts file.</summary>
    string StorageDescription { get; }

    /// <summary>This build's version.</summary>
    string AppVersion { get; }
}
