/*
 * builds the review sheet for a contact import: each planned entry becomes an ImportEntryItem row,
 * and counts, labels and the summary are read straight from the plan. nothing is written until
 * ConfirmCommand runs ConfirmAsync, which applies the plan through the store and then awaits the
 * completion callback. IsApplying is the shared state: it gates confirm and is reset in a finally
 * block, so confirm can be used again after a failure.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using ReactiveUI;
using Trenchcoat.Core;
using Trenchcoat.Core.Import;

namespace Trenchcoat.App.ViewModels;

/// <summary>
/// review-before-write importer sheet state: the computed <see cref="ImportPlan"/>,
/// its entries, and the apply commands. nothing is stored until the user confirms.
/// holds no avalonia types — the view just renders this.
/// </summary>
public sealed class ContactImportViewModel : ReactiveObject
{
    private readonly IContactStore _store;
    private readonly Func<ImportResult, Task> _completed;
    private bool _isApplying;
    private string _errorMessage = string.Empty;

    public ObservableCollection<ImportEntryItem> Entries { get; } = new();

    public ContactImportViewModel(
        string fileName,
        ImportPlan plan,
        IContactStore store,
        Func<ImportResult, Task> completed,
        Action cancelled)
    {
        FileName = fileName;
        Plan = plan;
        _store = store;
        _completed = completed;

        foreach (var entry in plan.Entries)
        {
            Entries.Add(new ImportEntryItem(entry));
        }

        // IsApplying changes trigger this check; when plan.WriteCount is zero, confirm stays
        // disabled whatever IsApplying is.
        var canConfirm = this.WhenAnyValue(
            x => x.IsApplying,
            applying => !applying && plan.WriteCount > 0);

        ConfirmCommand = ReactiveCommand.CreateFromTask(ConfirmAsync, canConfirm);
        // cancel only invokes the supplied action and never touches the store.
        CancelCommand = ReactiveCommand.Create(cancelled);
    }

    public string FileName { get; }
    public ImportPlan Plan { get; }
    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    public string FormatLabel => Plan.Format.Label();
    public int CreateCount => Plan.CreateCount;
    public int UpdateCount => Plan.UpdateCount;
    public int SkipCount => Plan.SkipCount;
    public bool HasWrites => Plan.WriteCount > 0;

    /// <summary>
    /// WriteCount 1 gives "import 1 contact"; 3 gives "import 3 contacts"; 0 gives "import 0
    /// contacts".
    /// </summary>
    public string ConfirmLabel
        => Plan.WriteCount == 1 ? "import 1 contact" : $"import {Plan.WriteCount} contacts";

    /// <summary>
    /// all three parts are always present, even at zero: counts 2, 1, 0 give "2 new · 1 updated · 0
    /// skipped".
    /// </summary>
    public string Summary
        => string.Join(
            " · ",
            $"{CreateCount} new",
            $"{UpdateCount} updated",
            $"{SkipCount} skipped");

    public IReadOnlyList<string> Unusable => Plan.Unusable;
    public bool HasUnusable => Plan.Unusable.Count > 0;

    public bool IsApplying { get => _isApplying; private set => this.RaiseAndSetIfChanged(ref _isApplying, value); }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _errorMessage, value);
            // HasErrorMessage is computed from ErrorMessage, so its change notification is raised
            // by hand here, even when the value did not change.
            this.RaisePropertyChanged(nameof(HasErrorMessage));
        }
    }

    public bool HasErrorMessage => ErrorMessage.Length > 0;

    private async Task ConfirmAsync(CancellationToken ct)
    {
        // setting this disables confirm through canConfirm until the finally block clears it.
        IsApplying = true;
        ErrorMessage = string.Empty;

        try
        {
            // applies every planned change through the contact store, then
            // hands the result to the caller.
            var result = await ContactImporter.ApplyAsync(Plan, _store, ct);
            // the callback is awaited inside the try, so listed exception types it throws also
            // become the error message.
            await _completed(result);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                       or TaskCanceledException
                                       or InvalidOperationException
                                       or IOException)
        {
            ErrorMessage =
                $"import failed part-way — {ex.Message}. " +
                "re-import the same file to finish; already-written contacts are matched, not duplicated.";
        }
        finally
        {
            // runs on success and on failure, so confirm becomes usable again either way.
            IsApplying = false;
        }
    }
}

/// <summary>
/// one row in the review list. presentation only — the underlying
/// <see cref="ImportPlanEntry"/> stays reachable for callers that need more.
/// </summary>
public sealed class ImportEntryItem
{
    public ImportEntryItem(ImportPlanEntry entry)
    {
        Entry = entry;
        SubLine = BuildSubLine(entry);
    }

    public ImportPlanEntry Entry { get; }
    public string DisplayName => Entry.Contact.DisplayName;
    public string SubLine { get; }

    /// <summary>
    /// any action other than Create or Update is labelled "skip".
    /// </summary>
    public string ActionLabel => Entry.Action switch
    {
        ImportAction.Create => "new",
        ImportAction.Update => "update",
        _ => "skip",
    };

    public bool IsCreate => Entry.Action == ImportAction.Create;
    public bool IsUpdate => Entry.Action == ImportAction.Update;
    public bool IsSkip => Entry.Action == ImportAction.Skip;

    /// <summary>extra detail line — what an update changes, or why writes are skipped.</summary>
    public string Detail => Entry.Action == ImportAction.Create ? string.Empty : Entry.Summary;

    /// <summary>
    /// create rows never show a detail; other rows show one only when Entry.Summary is non-empty.
    /// </summary>
    public bool HasDetail => Detail.Length > 0;

    /// <summary>
    /// warnings are joined with single spaces into one line.
    /// </summary>
    public string WarningLine => string.Join(" ", Entry.Warnings);
    public bool HasWarnings => Entry.Warnings.Count > 0;

    /// <summary>
    /// the first match wins: all email addresses joined with commas, then phone, then organization,
    /// else "no email"; emails a@x and b@y give "a@x, b@y", even when a phone is also set.
    /// </summary>
    private static string BuildSubLine(ImportPlanEntry e)
    {
        var c = e.Contact;
        if (c.Emails.Count > 0)
        {
            return string.Join(", ", c.Emails.Select(x => x.Address));
        }

        if (c.Phone.Length > 0)
        {
            return c.Phone;
        }

        if (c.Organization.Length > 0)
        {
            return c.Organization;
        }

        return "no email";
    }
}
