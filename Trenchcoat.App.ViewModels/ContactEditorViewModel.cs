using System.Collections.ObjectModel;
using ReactiveUI;
using Trenchcoat.Contracts;

namespace Trenchcoat.App.ViewModels;

/// <summary>
/// The detail pane's editor for one contact, new or saved. It holds the edits; ContactsViewModel
/// validates, builds and stores the contact. The rules are the import's own: a contact needs a
/// name, an organization or an email address, and a professional one an organization and an
/// email address.
/// </summary>
public sealed class ContactEditorViewModel : ReactiveObject
{
    private readonly Contact? _saved;
    private int _kindIndex;
    private string _firstName;
    private string _lastName;
    private string _phone;
    private string _organization;
    private string _jobTitle;
    private string _website;
    private string _notes;
    private bool _confirmingDelete;
    private string _validationMessage = string.Empty;

    private ContactEditorViewModel(Contact? saved, IReadOnlyList<Tag> tags, IReadOnlyList<ChatThread> threads)
    {
        _saved = saved;
        var contact = saved ?? new Contact();
        Id = saved?.Id ?? Guid.NewGuid();
        _kindIndex = contact.Kind == ContactKind.Professional ? 1 : 0;
        _firstName = contact.FirstName;
        _lastName = contact.LastName;
        _phone = contact.Phone;
        _organization = contact.Organization;
        _jobTitle = contact.JobTitle;
        _website = contact.Website;
        _notes = contact.Notes;

        foreach (var email in contact.Emails) AddEmail(email.Label, email.Address);
        // Lists, so the view's reflection bindings find a public Count.
        Tags = tags.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                   .Select(t => new TagFilterChip(t, contact.TagIds.Contains(t.Id))).ToList();
        Threads = threads.OrderBy(t => t.Service, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                         .Select(t => new ThreadFilterChip(t, contact.ThreadIds.Contains(t.Id))).ToList();

        AddEmailCommand = ReactiveCommand.Create(() => AddEmail(string.Empty, string.Empty));
    }

    public static ContactEditorViewModel ForNew(IReadOnlyList<Tag> tags, IReadOnlyList<ChatThread> threads)
        => new(null, tags, threads);

    public static ContactEditorViewModel ForExisting(Contact contact, IReadOnlyList<Tag> tags, IReadOnlyList<ChatThread> threads)
        => new(contact, tags, threads);

    public bool IsNew => _saved is null;

    public Guid Id { get; }

    /// <summary>0 is personal, 1 professional, in the order the editor's picker lists them.</summary>
    public int KindIndex
    {
        get => _kindIndex;
        set
        {
            this.RaiseAndSetIfChanged(ref _kindIndex, value);
            this.RaisePropertyChanged(nameof(IsProfessional));
        }
    }

    public bool IsProfessional => KindIndex == 1;

    public string FirstName { get => _firstName; set => this.RaiseAndSetIfChanged(ref _firstName, value); }
    public string LastName { get => _lastName; set => this.RaiseAndSetIfChanged(ref _lastName, value); }
    public string Phone { get => _phone; set => this.RaiseAndSetIfChanged(ref _phone, value); }
    public string Organization { get => _organization; set => this.RaiseAndSetIfChanged(ref _organization, value); }
    public string JobTitle { get => _jobTitle; set => this.RaiseAndSetIfChanged(ref _jobTitle, value); }
    public string Website { get => _website; set => this.RaiseAndSetIfChanged(ref _website, value); }
    public string Notes { get => _notes; set => this.RaiseAndSetIfChanged(ref _notes, value); }

    public ObservableCollection<EmailEntryViewModel> Emails { get; } = [];

    /// <summary>Every known tag; a selected chip is a tag the contact carries.</summary>
    public IReadOnlyList<TagFilterChip> Tags { get; }

    /// <summary>Every known thread; a selected chip is a thread the contact takes part in.</summary>
    public IReadOnlyList<ThreadFilterChip> Threads { get; }

    public ReactiveCommand<Unit, Unit> AddEmailCommand { get; }

    /// <summary>Armed by the first delete press; the second deletes.</summary>
    public bool ConfirmingDelete { get => _confirmingDelete; set => this.RaiseAndSetIfChanged(ref _confirmingDelete, value); }

    public string ValidationMessage
    {
        get => _validationMessage;
        set
        {
            this.RaiseAndSetIfChanged(ref _validationMessage, value);
            this.RaisePropertyChanged(nameof(HasValidationMessage));
        }
    }

    public bool HasValidationMessage => ValidationMessage.Length > 0;

    /// <summary>Null when the contact may be saved, else what stops it.</summary>
    public string? Validate()
    {
        var addresses = Addresses();
        if (addresses.FirstOrDefault(a => !a.Contains('@')) is { } bad)
            return $"\"{bad}\" doesn't look like an email address.";
        if (IsProfessional && (OrganizationKept().Length == 0 || addresses.Count == 0))
            return "a professional contact needs an organization and an email address.";
        if (FirstName.Trim().Length == 0 && LastName.Trim().Length == 0 && OrganizationKept().Length == 0 && addresses.Count == 0)
            return "a contact needs a name, an organization or an email address.";
        return null;
    }

    /// <summary>
    /// The contact as edited. A new one is stamped created and updated at <paramref name="now"/>;
    /// a saved one keeps what the editor does not show and is stamped updated.
    /// </summary>
    public Contact BuildContact(DateTimeOffset now)
    {
        var defaultLabel = IsProfessional ? "work" : "personal";
        var shownTags = Tags.Select(t => t.Tag.Id).ToHashSet();
        var shownThreads = Threads.Select(t => t.Thread.Id).ToHashSet();
        var saved = _saved ?? new Contact { Id = Id, CreatedAt = now };

        return saved with
        {
            Kind = IsProfessional ? ContactKind.Professional : ContactKind.Personal,
            FirstName = FirstName.Trim(),
            LastName = LastName.Trim(),
            Phone = Phone.Trim(),
            Notes = Notes.Trim(),
            // Only a professional contact keeps these as fields, as an import does.
            Organization = OrganizationKept(),
            JobTitle = IsProfessional ? JobTitle.Trim() : string.Empty,
            Website = IsProfessional ? Website.Trim() : string.Empty,
            Emails = [.. Emails.Where(e => e.Address.Trim().Length > 0)
                               .Select(e => new ContactEmail(e.Label.Trim().Length > 0 ? e.Label.Trim() : defaultLabel, e.Address.Trim()))],
            TagIds = [.. saved.TagIds.Where(id => !shownTags.Contains(id)),
                      .. Tags.Where(t => t.IsSelected).Select(t => t.Tag.Id)],
            ThreadIds = [.. saved.ThreadIds.Where(id => !shownThreads.Contains(id)),
                         .. Threads.Where(t => t.IsSelected).Select(t => t.Thread.Id)],
            UpdatedAt = now,
        };
    }

    private string OrganizationKept() => IsProfessional ? Organization.Trim() : string.Empty;

    private List<string> Addresses() => [.. Emails.Select(e => e.Address.Trim()).Where(a => a.Length > 0)];

    private void AddEmail(string label, string address)
        => Emails.Add(new EmailEntryViewModel(label, address, e => Emails.Remove(e)));
}

/// <summary>One email row in the editor.</summary>
public sealed class EmailEntryViewModel : ReactiveObject
{
    private string _label;
    private string _address;

    public EmailEntryViewModel(string label, string address, Action<EmailEntryViewModel> remove)
    {
        _label = label;
        _address = address;
        RemoveCommand = ReactiveCommand.Create(() => remove(this));
    }

    /// <summary>Left blank, it becomes the kind's default: work or personal.</summary>
    public string Label { get => _label; set => this.RaiseAndSetIfChanged(ref _label, value); }

    public string Address { get => _address; set => this.RaiseAndSetIfChanged(ref _address, value); }

    public ReactiveCommand<Unit, Unit> RemoveCommand { get; }
}
