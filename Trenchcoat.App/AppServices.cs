/*
 * Platform adapters the view models use: a theme service that reads and sets the application's
 * theme variant and publishes every change it sets, and a file picker that reads the chosen
 * contacts file fully into memory.
 */
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Trenchcoat.App.ViewModels.Services;

namespace Trenchcoat.App;

/// <summary>The theme is the application's theme variant; App.axaml holds both palettes.</summary>
public sealed class ThemeService(Application application) : IThemeService
{
    private readonly Subject<AppTheme> _changes = new();

    /// <summary>
    /// Any variant other than Light, including the default one, reads as Dark.
    /// </summary>
    public AppTheme Current => application.RequestedThemeVariant == ThemeVariant.Light ? AppTheme.Light : AppTheme.Dark;

    public IObservable<AppTheme> ThemeChanges => _changes;

    public void Set(AppTheme theme)
    {
        application.RequestedThemeVariant = theme == AppTheme.Light ? ThemeVariant.Light : ThemeVariant.Dark;
        // Published after the variant is set, even when the theme was already the one asked for.
        _changes.OnNext(theme);
    }

    public void Toggle() => Set(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);
}

/// <summary>The window's own open-file dialog, offering the files an import reads.</summary>
public sealed class StorageFilePicker(TopLevel window) : IFilePicker
{
    public async Task<PickedFile?> PickContactsFileAsync(CancellationToken ct = default)
    {
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "import contacts",
            FileTypeFilter =
            [
                new("contacts (vCard, CSV, JSON)") { Patterns = ["*.vcf", "*.vcard", "*.csv", "*.json"] },
                new("vCard") { Patterns = ["*.vcf", "*.vcard"] },
                new("CSV") { Patterns = ["*.csv"] },
                new("JSON") { Patterns = ["*.json"] },
            ],
        });
        // Dismissing the dialog gives an empty list, which becomes null.
        if (files.Count == 0) return null;

        // Only the first chosen file is read.
        await using var stream = await files[0].OpenReadAsync();
        using var bytes = new MemoryStream();
        // Copying into memory lets the returned bytes outlive the stream disposed when the method
        // ends; the token applies to this copy only, not to the dialog.
        await stream.CopyToAsync(bytes, ct);
        return new PickedFile(files[0].Name, bytes.ToArray());
    }
}
