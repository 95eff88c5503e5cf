namespace Trenchcoat.App.ViewModels.Services;

/// <summary>What a contacts-file pick resolved to — the chosen file's name and its bytes.</summary>
public sealed record PickedFile(string Name, byte[] Bytes);

/// <summary>
/// Opens the platform's own contacts-file picker.
/// </summary>
public interface IFilePicker
{
    /// <returns>The picked file, or <c>null</c> if the user cancelled the dialog.</returns>
    Task<PickedFile?> PickContactsFileAsync(CancellationToken ct = default);
}
