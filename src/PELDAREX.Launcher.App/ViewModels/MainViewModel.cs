using System.Reflection;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PELDAREX.Launcher.Core.Launcher;
using PELDAREX.Launcher.Core.Patching;

namespace PELDAREX.Launcher.App.ViewModels;

/// <summary>
/// The window's state: every text and flag is derived from the controller's latest snapshot, and
/// a failed controller call is shown as a notice instead of being thrown.
/// </summary>
public sealed class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Every property computed from the snapshot must be listed here, or it shows stale values
    /// after Apply.
    /// </summary>
    private static readonly string[] DerivedProperties =
    [
        nameof(StatusEyebrow), nameof(Headline), nameof(Description), nameof(HasIssue), nameof(DetailText),
        nameof(IssueHint), nameof(VersionText), nameof(ProgressText), nameof(Progress), nameof(IsReady),
        nameof(CanPlay), nameof(CanUpdate), nameof(UpdateButtonText), nameof(CanRetry), nameof(NeedsClientSelection),
        nameof(CanCancel), nameof(IsWaiting),
    ];

    /// <summary>Read once: the assembly's version does not change while the window runs.</summary>
    private static readonly string LauncherVersion = "PELDAREX LAUNCHER " +
        (typeof(MainViewModel).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "");

    private readonly ILauncherController _launcher;
    private readonly IRealmStatusClient _realmStatus;
    private LauncherSnapshot _snapshot;
    private string? _notice;
    /// <summary>
    /// Shown until the realm status read completes or fails.
    /// </summary>
    private string _loginStatus = "CHECKING";
    private string _gameStatus = "CHECKING";

    public MainViewModel(ILauncherController launcher, IRealmStatusClient realmStatusClient)
    {
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _realmStatus = realmStatusClient ?? throw new ArgumentNullException(nameof(realmStatusClient));
        // Seeded from the current snapshot so every property is valid before the first change
        // event.
        _snapshot = launcher.Snapshot;
        _launcher.SnapshotChanged += OnSnapshotChanged;
        // The can-execute gates read the snapshot. They are re-evaluated only when Apply notifies
        // the commands.
        PlayCommand = new AsyncRelayCommand(() => RunAsync(() => _launcher.PlayAsync()), () => CanPlay);
        UpdateCommand = new AsyncRelayCommand(
            () => RunAsync(() => _snapshot.CanRepair ? _launcher.RepairAsync() : _launcher.CheckAsync()), () => CanUpdate);
        RetryCommand = new AsyncRelayCommand(() => RunAsync(() => _launcher.CheckAsync()), () => CanRetry);
        // Not wrapped in RunAsync, so an exception from Cancel is not turned into a notice.
        CancelCommand = new RelayCommand(_launcher.Cancel, () => CanCancel);
    }

    public IAsyncRelayCommand PlayCommand { get; }
    public IAsyncRelayCommand UpdateCommand { get; }
    public IAsyncRelayCommand RetryCommand { get; }
    public IRelayCommand CancelCommand { get; }

    public bool ReducedMotion
    {
        get => _launcher.ReducedMotion;
        set
        {
            if (value == _launcher.ReducedMotion) return;
            try { _launcher.SetReducedMotion(value); }
            catch (Exception exception) { SetNotice(exception.Message); }
            // Raised even when the controller rejected the change, so the toggle re-reads the
            // controller's value instead of keeping the refused one.
            OnPropertyChanged();
            OnPropertyChanged(nameof(MotionToggleText));
        }
    }

    public string MotionToggleText => ReducedMotion ? "MOTION: REDUCED" : "MOTION: FULL";

    public LauncherPhase Phase => _snapshot.Phase;

    public string StatusEyebrow => Phase switch
    {
        LauncherPhase.Starting => "AWAKENING",
        LauncherPhase.ConfigurationRequired => "CONFIGURATION REQUIRED",
        LauncherPhase.ClientRequired => "CLIENT FOLDER",
        LauncherPhase.CheckingAuthority or LauncherPhase.Scanning or LauncherPhase.VerifyingRepair or LauncherPhase.FinalVerification => "VERIFYING",
        LauncherPhase.RepairAvailable => "UPDATE AVAILABLE",
        LauncherPhase.Repairing => "UPDATING",
        LauncherPhase.Ready => "READY",
        LauncherPhase.Launching or LauncherPhase.GameRunning => "IN THE REALM",
        LauncherPhase.Offline => "OFFLINE",
        LauncherPhase.TrustFailure => "TRUST FAILURE",
        LauncherPhase.RepairFailure => "UPDATE FAILED",
        _ => "ATTENTION REQUIRED",
    };

    public string Headline => _snapshot.Status;

    public string Description => Phase switch
    {
        LauncherPhase.ConfigurationRequired => "This build carries no signed publication authority, so it can neither update nor start the game.",
        LauncherPhase.ClientRequired when _snapshot.ClientRoot is null => "Choose the folder of your Lineage II High Five client to begin.",
        LauncherPhase.ClientRequired => "Verify the chosen client against the signed PELDAREX release.",
        LauncherPhase.RepairAvailable => $"{_snapshot.IlfRepairCount} file(s) of the signed release must be restored before you can enter.",
        LauncherPhase.Repairing => "The signed release files are downloaded, checked and installed as one transaction.",
        LauncherPhase.Ready => "Your client matches the signed PELDAREX release.",
        LauncherPhase.StockRecoveryRequired => $"{_snapshot.StockRecoveryCount} original client file(s) are missing or damaged; the launcher does not replace stock files.",
        LauncherPhase.ManagedFileConflict => "A file the release retires was changed locally, so it is left in place.",
        LauncherPhase.UnknownFileConflict => $"{_snapshot.UnknownFileCount} file(s) in the system folder are not part of the client.",
        LauncherPhase.Offline => "The publication authority could not be reached. Check your connection and try again.",
        LauncherPhase.TrustFailure => "The publication could not be verified against the launcher's pinned authority.",
        LauncherPhase.RepairFailure => "No change was kept; the client is not declared ready.",
        LauncherPhase.Launching or LauncherPhase.GameRunning => "The client is verified again when the game closes.",
        _ => "Please wait while the launcher works.",
    };

    public bool HasIssue => Phase is LauncherPhase.ConfigurationRequired or LauncherPhase.StockRecoveryRequired or LauncherPhase.ManagedFileConflict
        or LauncherPhase.UnknownFileConflict or LauncherPhase.Offline or LauncherPhase.TrustFailure or LauncherPhase.RepairFailure;

    /// <summary>
    /// Priority: the stock recovery list, then Detail, then the client folder, then an empty
    /// string.
    /// </summary>
    public string DetailText => _snapshot.StockRecoveryIssues is { Count: > 0 } issues
        ? string.Join(", ", issues.Select(issue => $"{issue.Path} ({issue.State})"))
        : _snapshot.Detail ?? _snapshot.ClientRoot ?? string.Empty;

    public string IssueHint => Phase switch
    {
        LauncherPhase.StockRecoveryRequired => "Restore these files from your original client installation, then verify again.",
        LauncherPhase.ManagedFileConflict => "Remove or restore the file yourself, then verify again.",
        LauncherPhase.UnknownFileConflict => "Remove the files you did not intend to add, then verify again.",
        LauncherPhase.ConfigurationRequired => "Use an official PELDAREX launcher build.",
        _ => "Press TRY AGAIN to verify once more.",
    };

    public bool HasNotice => _notice is not null;

    public string NoticeText => _notice ?? string.Empty;

    public string LoginStatus
    {
        get => _loginStatus;
        private set => SetProperty(ref _loginStatus, value);
    }

    public string GameStatus
    {
        get => _gameStatus;
        private set => SetProperty(ref _gameStatus, value);
    }

    public string VersionText => LauncherVersion + (_snapshot.UpdateName is { } release ? " · RELEASE " + release : string.Empty);

    public string ProgressText => _snapshot.Progress is { } progress
        ? $"{progress.Stage.ToString().ToUpperInvariant()} {progress.CompletedFiles}/{progress.TotalFiles} {progress.Path}".TrimEnd()
        : Phase switch
        {
            LauncherPhase.Ready => "CLIENT VERIFIED",
            LauncherPhase.RepairAvailable => $"{_snapshot.IlfRepairCount} CHANGE(S) PENDING",
            _ when CanCancel => "WORKING",
            _ => string.Empty,
        };

    /// <summary>
    /// Without progress, a ready client shows a full bar and any other phase an empty one.
    /// </summary>
    public double Progress => _snapshot.Progress?.Percentage ?? (IsReady ? 100 : 0);

    public bool IsReady => Phase == LauncherPhase.Ready;

    public bool CanPlay => _snapshot.CanPlay;

    /// <summary>The one gate for the next step of a resting client: verify it, or update it.</summary>
    public bool CanUpdate => _snapshot.CanRepair || (Phase == LauncherPhase.ClientRequired && _snapshot.CanCheck);

    public string UpdateButtonText => _snapshot.CanRepair ? "UPDATE" : "VERIFY";

    public bool CanRetry => Phase is LauncherPhase.Offline or LauncherPhase.TrustFailure or LauncherPhase.RepairFailure;

    /// <summary>
    /// Offered only when no other action is. ConfigurationRequired counts even when CanSelectClient
    /// is false.
    /// </summary>
    public bool NeedsClientSelection => !CanPlay && !CanUpdate && !CanRetry &&
        (_snapshot.CanSelectClient || Phase == LauncherPhase.ConfigurationRequired);

    public bool CanCancel => _snapshot.CanCancel;

    /// <summary>
    /// True only when none of the other action states applies.
    /// </summary>
    public bool IsWaiting => !CanPlay && !CanUpdate && !CanRetry && !NeedsClientSelection && !CanCancel;

    public async Task InitializeAsync()
    {
        // Started before initialization and awaited last, so the realm status read runs alongside
        // it.
        var status = ReadRealmStatusAsync();
        await RunAsync(() => _launcher.InitializeAsync());
        // Raised after initialization so the toggle and the window's motion state pick up the
        // controller's value as it stands then.
        OnPropertyChanged(nameof(ReducedMotion));
        OnPropertyChanged(nameof(MotionToggleText));
        await status;
    }

    public Task SelectClientAsync(string path) => RunAsync(() => _launcher.SelectClientAsync(path));

    private async Task ReadRealmStatusAsync()
    {
        try
        {
            // After 15 seconds the read is cancelled, and both statuses show UNKNOWN.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var status = await _realmStatus.GetAsync(timeout.Token);
            var stale = status.IsStale ? " (STALE)" : string.Empty;
            LoginStatus = status.Login.ToString().ToUpperInvariant() + stale;
            GameStatus = status.Game.ToString().ToUpperInvariant() + stale;
        }
        catch (Exception exception) when (exception is HttpRequestException or PatchManifestException or OperationCanceledException or IOException)
        {
            // Only these exception types are absorbed; any other surfaces at the await in
            // InitializeAsync.
            LoginStatus = GameStatus = "UNKNOWN";
        }
    }

    /// <summary>Runs a controller call and shows its failure in the window instead of throwing it.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        // Cleared first, so an earlier failure does not stay on screen once a new action starts.
        SetNotice(null);
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            SetNotice(exception.Message);
        }
    }

    private void SetNotice(string? notice)
    {
        _notice = notice;
        OnPropertyChanged(nameof(NoticeText));
        OnPropertyChanged(nameof(HasNotice));
    }

    private void OnSnapshotChanged(object? sender, LauncherSnapshot snapshot)
    {
        // Apply runs only on the UI thread: directly when already there, otherwise posted.
        if (Dispatcher.UIThread.CheckAccess()) Apply(snapshot);
        else Dispatcher.UIThread.Post(() => Apply(snapshot));
    }

    private void Apply(LauncherSnapshot snapshot)
    {
        // The snapshot is replaced before notifying, so handlers read the new values.
        _snapshot = snapshot;
        foreach (var name in DerivedProperties) OnPropertyChanged(name);
        PlayCommand.NotifyCanExecuteChanged();
        UpdateCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    public void Dispose()
    {
        _launcher.SnapshotChanged -= OnSnapshotChanged;
        (_launcher as IDisposable)?.Dispose();
        (_realmStatus as IDisposable)?.Dispose();
    }
}
