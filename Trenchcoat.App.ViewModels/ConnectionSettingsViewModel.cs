/*
 * Lists the current space's connections as editable rows and holds the form that adds a new one,
 * passing every add and save to the space directory. The rows are rebuilt only by Reload, which
 * runs once at construction and again whenever the directory raises ListChanged or CurrentChanged.
 * Each row keeps the space id it was loaded with and writes its edits back only when its Save
 * runs. Both Add and Save catch the directory's invalid-operation, IO and access errors and show
 * the message, lowercased, in their own Error instead of letting it escape the command.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using Trenchcoat.Contracts;
using Trenchcoat.Core.Spaces;

namespace Trenchcoat.App.ViewModels;

/// <summary>
/// The current space's connections, each editable in place, and the form that adds one. The
/// directory's refusals (no service, no name, one service and name twice) show in Error.
/// </summary>
public sealed class ConnectionSettingsViewModel : ReactiveObject
{
    private readonly ISpaceDirectory _directory;
    /// <summary>
    /// The service picker opens on the first service ConnectionServices offers, so it always starts
    /// with a selection.
    /// </summary>
    private string _broker = ConnectionServices.Known[0];
    private string _account = string.Empty;
    /// <summary>
    /// A new connection starts as local only, and Add puts it back to local only after each
    /// success.
    /// </summary>
    private bool _newLocalOnly = true;
    private string _error = string.Empty;

    public ConnectionSettingsViewModel(ISpaceDirectory directory)
    {
        _directory = directory;
        AddCommand = ReactiveCommand.Create(Add);
        ChooseLocalOnlyCommand = ReactiveCommand.Create(() => { NewLocalOnly = true; });
        ChooseWithSpaceCommand = ReactiveCommand.Create(() => { NewLocalOnly = false; });
        directory.ListChanged += Reload;
        // A change of current space reloads too, so the rows always belong to the space that is
        // now current; the event's argument is not needed.
        directory.CurrentChanged += _ => Reload();
        // Fill the rows now, since the subscriptions above only react to later changes.
        Reload();
    }

    public string Heading => "connections";

    public string Description =>
        "accounts on other services that this space may reach. each belongs to the current space alone.";

    public string EmptyLine => "no connections in this space. nothing here reaches another service.";

    public ObservableCollection<ConnectionRowViewModel> ConnectionRows { get; } = [];

    public IReadOnlyList<string> Brokers => ConnectionServices.Known;

    public string Broker { get => _broker; set => this.RaiseAndSetIfChanged(ref _broker, value); }

    /// <summary>The new connection's name.</summary>
    public string Account { get => _account; set => this.RaiseAndSetIfChanged(ref _account, value); }

    public bool NewLocalOnly
    {
        get => _newLocalOnly;
        private set
        {
            this.RaiseAndSetIfChanged(ref _newLocalOnly, value);
            // FieldsLine is computed from NewLocalOnly, so it is raised here as well or the bound
            // text would keep showing the old choice.
            this.RaisePropertyChanged(nameof(FieldsLine));
        }
    }

    public string FieldsLine => FieldsLineFor(NewLocalOnly);

    public string Error
    {
        get => _error;
        private set
        {
            this.RaiseAndSetIfChanged(ref _error, value);
            // HasError is derived from Error, so it is raised alongside it.
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => Error.Length > 0;

    public ReactiveCommand<Unit, Unit> AddCommand { get; }
    public ReactiveCommand<Unit, Unit> ChooseLocalOnlyCommand { get; }
    public ReactiveCommand<Unit, Unit> ChooseWithSpaceCommand { get; }

    /// <summary>
    /// Shared with each row so the new form and the rows describe the two storage choices in the
    /// same words: true gives the local-only line, false the with-its-space line.
    /// </summary>
    internal static string FieldsLineFor(bool localOnly) => localOnly
        ? "local only · what it brings in is kept on this device and never travels with the space."
        : "with its space · what it brings in is kept with the space and follows the space's rules.";

    private void Add()
    {
        try
        {
            // The space is read at the moment of the press, so a connection always goes to the
            // space current then.
            _directory.AddConnection(_directory.Current.Id, Broker, Account,
                                     NewLocalOnly ? ConnectionStorage.LocalOnly : ConnectionStorage.WithSpace);
            // These resets run only after the directory accepts the connection; on a refusal the
            // typed name and choice stay for correction, and Broker is never reset.
            Account = string.Empty;
            NewLocalOnly = true;
            Error = string.Empty;
        }
        catch (Exception exc) when (exc is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types are shown; any other exception propagates out of
            // the command.
            Error = exc.Message.ToLowerInvariant();
        }
    }

    private void Reload()
    {
        // Each row is given this id, so its Save writes to the space it was loaded from.
        var spaceId = _directory.Current.Id;
        // Clearing discards the old rows together with any edits in them that were not saved.
        ConnectionRows.Clear();
        foreach (var connection in _directory.Connections(spaceId))
            ConnectionRows.Add(new ConnectionRowViewModel(_directory, spaceId, connection));
    }
}

/// <summary>One connection, editable in place: its name and where its data is kept.</summary>
public sealed class ConnectionRowViewModel : ReactiveObject
{
    private readonly ISpaceDirectory _directory;
    private readonly Guid _spaceId;
    private readonly Connection _connection;
    private string _name;
    private bool _isLocalOnly;
    private string _error = string.Empty;

    public ConnectionRowViewModel(ISpaceDirectory directory, Guid spaceId, Connection connection)
    {
        _directory = directory;
        _spaceId = spaceId;
        _connection = connection;
        _name = connection.Name;
        // Any storage other than LocalOnly is shown as kept with the space.
        _isLocalOnly = connection.Storage == ConnectionStorage.LocalOnly;
        SaveCommand = ReactiveCommand.Create(Save);
        // These toggles only change the row's state; nothing reaches the directory until Save.
        SetLocalOnlyCommand = ReactiveCommand.Create(() => { IsLocalOnly = true; });
        SetWithSpaceCommand = ReactiveCommand.Create(() => { IsLocalOnly = false; });
    }

    /// <summary>The service the connection reaches.</summary>
    public string Broker => _connection.Service;

    public string Name { get => _name; set => this.RaiseAndSetIfChanged(ref _name, value); }

    public bool IsLocalOnly
    {
        get => _isLocalOnly;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isLocalOnly, value);
            this.RaisePropertyChanged(nameof(IsWithSpace));
            // IsWithSpace and FieldsLine are both derived from IsLocalOnly and must be raised with
            // it.
            this.RaisePropertyChanged(nameof(FieldsLine));
        }
    }

    public bool IsWithSpace => !IsLocalOnly;

    public string FieldsLine => ConnectionSettingsViewModel.FieldsLineFor(IsLocalOnly);

    public string Error
    {
        get => _error;
        private set
        {
            this.RaiseAndSetIfChanged(ref _error, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => Error.Length > 0;

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> SetLocalOnlyCommand { get; }
    public ReactiveCommand<Unit, Unit> SetWithSpaceCommand { get; }

    private void Save()
    {
        try
        {
            // A copy of the loaded connection with only Name and Storage replaced, so Id and
            // Service are kept; the name is sent exactly as typed, without trimming.
            _directory.UpdateConnection(_spaceId, _connection with
            {
                Name = Name,
                Storage = IsLocalOnly ? ConnectionStorage.LocalOnly : ConnectionStorage.WithSpace,
            });
        }
        catch (Exception exc) when (exc is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Error = exc.Message.ToLowerInvariant();
        }
    }
}
