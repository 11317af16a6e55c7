/*
 * Runs the dictation state machine and the local-model lifecycle, and raises change notifications
 * for the views. StartDictation remembers the focused window and starts the recorder.
 * StopDictation then transcribes on a worker thread, inserts the text and falls back to Idle after
 * a short pause; CancelDictation can leave at any phase. StartDownload fetches the manifest's
 * files and Prepare then builds and warms the engine; CanDictate and CanChangeModel combine all
 * these flags. A session counter and a notice counter stop late async continuations from
 * overwriting newer state.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using PishuVsluh.Engines;
using PishuVsluh.Services;

namespace PishuVsluh.Models;

public enum DictationPhase { Idle, Recording, Processing, Result }

/// <summary>
/// The program's state: dictation, the local model, inputs, permissions and settings. Changes are
/// raised on the thread that created the model (the UI thread in the program), wherever they
/// happen.
/// </summary>
public sealed class AppModel : INotifyPropertyChanged
{
    /// <summary>
    /// ResultPause is how long a result stays shown before the phase falls back to Idle; NoticeTime
    /// is how long a notice stays before it clears.
    /// </summary>
    private static readonly TimeSpan ResultPause = TimeSpan.FromSeconds(1.2), NoticeTime = TimeSpan.FromSeconds(4);
    private const string Offline = "Не удалось загрузить модель. Проверьте подключение к интернету и попробуйте ещё раз.";

    private readonly SettingsStore _settings;
    private readonly bool _licenseRequired, _systemDevices;
    private readonly LicenseStore _license;
    private readonly IAudioRecorder _recorder;
    private readonly Func<LocalModelChoice, string, ISpeechEngine> _engineFactory;
    /// <summary>
    /// Captured at construction, so the model must be built on the thread that is to receive
    /// notifications. With no context, as in tests, Raise calls handlers inline.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly int _uiThread = Environment.CurrentManagedThreadId;
    private readonly Stopwatch _recordingClock = new();
    private ISpeechEngine? _engine;
    private AudioInputSnapshot _inputs = new([], "");
    /// <summary>
    /// Each source belongs to the latest recognition or download; cancelling it is how
    /// CancelDictation, CancelDownload and Shutdown reach the work in flight.
    /// </summary>
    private CancellationTokenSource? _recognition, _download;
    /// <summary>
    /// The window that had focus when recording began; text is inserted there even if focus moves
    /// during recognition.
    /// </summary>
    private nint _target;
    /// <summary>
    /// _session numbers dictations so a stale result pause cannot end a newer one; _notice numbers
    /// notices so only the latest one clears itself.
    /// </summary>
    private int _session, _notice;

    /// <param name="systemDevices">true: inputs and the microphone permission are read from Windows;
    /// false (tests): no device is queried and the microphone counts as present.</param>
    public AppModel(SettingsStore settings, bool licenseRequired, LicenseStore? license, bool systemDevices,
        IAudioRecorder? recorder, Func<LocalModelChoice, string, ISpeechEngine>? engineFactory, ITextInserter? inserter)
    {
        _settings = settings;
        _licenseRequired = licenseRequired;
        _license = license ?? LicenseStore.Shared;
        _systemDevices = systemDevices;
        _recorder = recorder ?? new AudioRecorder();
        _engineFactory = engineFactory ?? ((choice, folder) => choice.CreateEngine(folder));
        Inserter = inserter ?? new Inserter();
        // Without system devices nothing queries Windows later, so the microphone stays present.
        Microphone = !systemDevices;
        Installed = CheckInstalled();
        UpdateShortcutLabel();
        // A licence change can flip CanDictate, so CanDictate is raised whichever licence property
        // changed.
        _license.PropertyChanged += (_, _) => Raise(nameof(CanDictate));
        // Both recorder events fire on the capture thread; Raise carries them to the UI thread.
        _recorder.LevelChanged += level => { AudioLevel = level; Raise(nameof(AudioLevel)); };
        _recorder.AudioStarted += () => { RecordingReady = true; Raise(nameof(RecordingReady)); };
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? PanelShow;
    public event Action? PanelHide;

    public DictationPhase Phase { get; private set; }
    public bool RecordingReady { get; private set; }
    /// <summary>
    /// Whole seconds since recording began, and zero once the clock is reset.
    /// </summary>
    public int RecordingElapsedSeconds => (int)_recordingClock.Elapsed.TotalSeconds;
    public double AudioLevel { get; private set; }
    /// <summary>A cancelled recognition is still winding down.</summary>
    public bool Finishing { get; private set; }
    public string LastResult { get; private set; } = "";
    public string LocalError { get; private set; } = "";
    public string InsertionStatus { get; private set; } = "";
    public bool InsertionReady => Inserter.Ready;
    /// <summary>A short message that clears itself after a few seconds.</summary>
    public string Notice { get; private set; } = "";
    public bool Microphone { get; private set; }
    /// <summary>
    /// The or pattern binds to Phase, so this reads as Phase being Idle or Result, and then every
    /// other condition must also hold. Dictation also needs no cancel winding down, a prepared
    /// engine for an installed model, a microphone and licence allowance where one is required.
    /// Shortcut editing, a download or audio maintenance each block it.
    /// </summary>
    public bool CanDictate => Phase is DictationPhase.Idle or DictationPhase.Result && !Finishing && Installed && _engine is not null
        && !Preparing && Microphone && (!_licenseRequired || _license.MayDictate) && !EditingShortcut && !Downloading && !AudioMaintenance;

    public bool LocalSelected
    {
        get => _settings.LocalSelected;
        // Each setting setter writes the value, saves the store at once and then notifies.
        set { _settings.LocalSelected = value; _settings.Save(); Raise(nameof(LocalSelected)); }
    }
    /// <summary>«Светлая» or «Тёмная»; saved; App watches it.</summary>
    public string Appearance
    {
        get => _settings.Appearance;
        set { _settings.Appearance = value; _settings.Save(); Raise(nameof(Appearance)); }
    }
    /// <summary>«Русский», «English» or «Автоматически»; saved; handed to the engine.</summary>
    public string Language
    {
        get => _settings.Language;
        set { _settings.Language = value; _settings.Save(); Raise(nameof(Language)); }
    }
    public string SettingsTab
    {
        get;
        set { field = value; Raise(nameof(SettingsTab)); }
    } = "Модели";
    public bool EditingShortcut
    {
        get;
        set { field = value; Raise(nameof(EditingShortcut), nameof(CanDictate)); }
    }
    public bool AudioMaintenance
    {
        get;
        set { field = value; Raise(nameof(AudioMaintenance), nameof(CanDictate)); }
    }
    public string ShortcutLabel { get; private set; } = "";
    public void UpdateShortcutLabel()
    {
        ShortcutLabel = GlobalHotkeyService.Label(_settings.ShortcutModifiers, _settings.ShortcutKey);
        Raise(nameof(ShortcutLabel));
    }

    public IReadOnlyList<AudioInput> AudioInputs => _inputs.Inputs;
    public string InputId => _settings.InputId;
    /// <summary>
    /// An empty InputId means the automatic device, and an id missing from the last snapshot reads
    /// as disconnected.
    /// </summary>
    public string InputName => InputId.Length == 0 ? AutomaticInputName
        : _inputs.Inputs.FirstOrDefault(input => input.Id == InputId)?.Name ?? "Выбранный микрофон отключён";
    /// <summary>Whether the input that recording uses (chosen or automatic) is a Bluetooth one.</summary>
    public bool InputIsBluetooth
        => _inputs.Inputs.FirstOrDefault(input => input.Id == (InputId.Length > 0 ? InputId : AutomaticInputId))?.IsBluetooth == true;
    public string AutomaticInputId => _inputs.AutomaticId;
    public string AutomaticInputName => _inputs.AutomaticName;

    public void RefreshInputs()
    {
        if (!_systemDevices) return;
        // A failed snapshot is logged and the previous inputs are kept, but the input properties
        // are raised either way.
        try { _inputs = Controls.AudioInputs.Snapshot(); }
        catch (Exception error) { AppLog.Error("audio-inputs", error); }
        RaiseInputs();
    }

    public void SelectInput(string id)
    {
        _settings.InputId = id;
        _settings.Save();
        RaiseInputs();
    }

    /// <summary>Microphone: allowed in Windows' privacy settings and a capture device present.</summary>
    public void RefreshPermissions()
    {
        if (_systemDevices)
        {
            RefreshInputs();
            // The microphone counts as present only if the privacy setting does not deny access
            // and the fresh snapshot has at least one input.
            Microphone = MicrophoneAllowed() && _inputs.Inputs.Count > 0;
        }
        // InsertionReady is raised here because it reads Inserter.Ready live and has no setter of
        // its own to raise it.
        Raise(nameof(Microphone), nameof(InsertionReady), nameof(CanDictate));
    }

    public void RequestMicrophone()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true }); }
        catch (Exception error) { AppLog.Error("microphone-settings", error); }
    }

    /// <summary>Remembers the focused window and starts recording.</summary>
    public void StartDictation()
    {
        if (!CanDictate) return;
        // A new session number makes any result pause still pending from the previous dictation
        // skip its ToIdle.
        _session++;
        // The target is taken before anything else changes, so it is the window that was in front
        // when dictation began.
        _target = Inserter.CaptureTarget();
        (RecordingReady, AudioLevel, LocalError, InsertionStatus) = (false, 0, "", "");
        Raise(nameof(RecordingReady), nameof(AudioLevel), nameof(LocalError), nameof(InsertionStatus));
        try { _recorder.Start(InputId); }
        catch (Exception error)
        {
            AppLog.Error("recorder-start", error);
            // A start failure leaves the phase at Idle or Result, so no panel is shown and
            // CanDictate is unchanged.
            Fail(Controls.AudioInputs.ErrorMessage(error));
            return;
        }
        _recordingClock.Restart();
        SetPhase(DictationPhase.Recording);
        Fire(PanelShow);
    }

    /// <summary>Recognises what was recorded and inserts it into the remembered window.</summary>
    public async void StopDictation()
    {
        if (Phase != DictationPhase.Recording) return;
        // Session, engine, target and language are copied before the first await, so later changes
        // to them do not affect this run.
        var session = _session;
        // An engine was required to start recording, and CanChangeModel blocks SelectModel during
        // recording, so it is still set here.
        var engine = _engine!;
        var target = _target;
        var language = Language;
        var token = (_recognition = new CancellationTokenSource()).Token;
        _recordingClock.Reset();
        SetPhase(DictationPhase.Processing);
        try
        {
            var samples = _recorder.Stop();
            // The token passed to Task.Run also keeps a task that has not started yet from running
            // after a cancel.
            var text = (await Task.Run(() => engine.Transcribe(samples, language, token), token)).Trim();
            // An engine that returns text despite a cancel has that text discarded here.
            token.ThrowIfCancellationRequested();
            if (text.Length == 0) { Notify("Речь не распознана. Попробуйте ещё раз."); ToIdle(); return; }
            LastResult = text;
            Raise(nameof(LastResult));
            // Insertion also runs off the UI thread, into the window remembered when recording
            // started.
            var inserted = await Task.Run(() => Inserter.Insert(text, target));
            InsertionStatus = inserted ? "Текст вставлен в активное окно." : "Не удалось вставить текст. Нажмите «Копировать».";
            Finishing = false;
            SetPhase(DictationPhase.Result);
            Raise(nameof(InsertionStatus), nameof(Finishing));
            await Task.Delay(ResultPause);
            // A new dictation or a cancel may happen during the pause, and both checks keep it
            // from ending them. E.g. session 3 is pausing when the user starts session 4: since 3
            // != 4, nothing happens.
            if (session == _session && Phase == DictationPhase.Result) ToIdle();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { ToIdle(); }
        catch (Exception error)
        {
            AppLog.Error("transcribe", error);
            Fail("Не удалось распознать речь. Попробуйте ещё раз.");
            // The error stays in LocalError and the notice while the phase returns to Idle and the
            // panel hides.
            ToIdle();
        }
    }

    /// <summary>Stops at any phase without inserting.</summary>
    public void CancelDictation()
    {
        // In Idle nothing happens, and while Finishing a second cancel just waits for
        // StopDictation to end.
        switch (Phase)
        {
            case DictationPhase.Recording:
                // The samples are discarded, and a failing Stop is logged while the phase still
                // returns to Idle.
                try { _recorder.Stop(); }
                catch (Exception error) { AppLog.Error("recorder-stop", error); }
                _recordingClock.Reset();
                ToIdle();
                break;
            case DictationPhase.Processing when !Finishing:
                // The engine stops at its next check of the token; StopDictation then goes idle.
                Finishing = true;
                Raise(nameof(Finishing), nameof(CanDictate), nameof(CanChangeModel));
                _recognition?.Cancel();
                break;
            case DictationPhase.Result:
                ToIdle();
                break;
        }
    }

    public void CopyResult()
    {
        if (LastResult.Length == 0) return;
        Inserter.Copy(LastResult);
        Notify("Текст скопирован.");
    }

    /// <summary>Reads the microphone state and prepares an installed model.</summary>
    public void StartLocalServices()
    {
        RefreshPermissions();
        // Prepare returns at once if an engine already exists or is being prepared.
        if (Installed) Prepare();
    }

    public void Shutdown()
    {
        // Cancelling lets a running recognition or download end on its own, while CancelDictation
        // stops a live recording.
        _download?.Cancel();
        _recognition?.Cancel();
        if (Phase == DictationPhase.Recording) CancelDictation();
        // An engine still recognising or warming up is left to the process's exit.
        if (Phase != DictationPhase.Processing && !Preparing) _engine?.Dispose();
    }

    public ITextInserter Inserter { get; }

    // The local model.
    public LocalModelChoice SelectedModel => _settings.Model;
    /// <summary>
    /// Model changes wait until any recording, recognition, cancel, download or preparation has
    /// ended.
    /// </summary>
    public bool CanChangeModel => Phase is not (DictationPhase.Recording or DictationPhase.Processing) && !Finishing && !Downloading && !Preparing;

    /// <summary>Saves the choice, releases the old model's engine and prepares the new one if it is installed.</summary>
    public void SelectModel(LocalModelChoice choice)
    {
        // Choosing the current model again is ignored, so the working engine is kept.
        if (choice == SelectedModel || !CanChangeModel) return;
        _settings.Model = choice;
        _settings.Save();
        // The old engine is released before Installed is rechecked for the new folder. With no
        // engine, CanDictate stays false until Prepare finishes.
        _engine?.Dispose();
        _engine = null;
        Installed = CheckInstalled();
        Raise(nameof(SelectedModel), nameof(Installed), nameof(CanDictate));
        if (Installed) Prepare();
    }

    /// <summary>Every file of the selected model is in its folder.</summary>
    public bool Installed { get; private set; }
    public bool Downloading { get; private set; }
    public bool Preparing { get; private set; }
    public bool CanCancelDownload { get; private set; }
    /// <summary>0-100 for the ProgressBar.</summary>
    public double Progress { get; private set; }
    public string DownloadStage { get; private set; } = "";

    /// <summary>Fetches every file of the selected model's manifest, then prepares the model.</summary>
    public async void StartDownload()
    {
        // A download is refused for an installed model, and also while one is running or an engine
        // is being built.
        if (Downloading || Preparing || Installed) return;
        var choice = SelectedModel;
        // Choice and folder are fixed at the start; CanChangeModel is false while downloading, so
        // they cannot change underneath.
        var folder = ModelFolder;
        var token = (_download = new CancellationTokenSource()).Token;
        (Downloading, CanCancelDownload, Progress, DownloadStage, LocalError) = (true, true, 0, "Получаем список файлов…", "");
        Raise(nameof(Downloading), nameof(CanCancelDownload), nameof(Progress), nameof(DownloadStage), nameof(LocalError), nameof(CanDictate), nameof(CanChangeModel));
        try
        {
            var files = await ModelManifest.Load(choice, token);
            // Progress counts bytes across all files, and before sums the declared sizes of the
            // finished files. E.g. with files of 100 and 300 MB and 50 MB of the second received,
            // done = 100 + 50 = 150 of 400, which is 37.5%.
            long total = files.Sum(file => file.Size), before = 0;
            for (var i = 0; i < files.Count; i++)
            {
                // These are copies for the progress callback, so it does not see i or before
                // change for the next file.
                var (number, done) = (i + 1, before);
                await ModelDownload.Fetch(files[i], Path.Combine(folder, files[i].Name),
                    received => ShowProgress(number, files.Count, done + received, total), token);
                before += files[i].Size;
            }
        }
        // The .part files stay, so the next download resumes.
        catch (OperationCanceledException) when (token.IsCancellationRequested) { Notify("Загрузка отменена."); }
        catch (Exception error)
        {
            AppLog.Error("model-download", error);
            // ModelDownload's and ModelManifest's own errors carry Russian text; the HTTP stack's do not.
            Fail(error is InvalidDataException or TimeoutException or (IOException and not HttpIOException) ? error.Message : Offline);
        }
        (Downloading, CanCancelDownload) = (false, false);
        // Installed is rechecked after every outcome, because a cancel or a failure can still
        // leave every file in place.
        Installed = CheckInstalled();
        Raise(nameof(Downloading), nameof(CanCancelDownload), nameof(Installed), nameof(CanDictate), nameof(CanChangeModel));
        if (Installed) Prepare();
    }

    public void CancelDownload() => _download?.Cancel();

    private string ModelFolder => SelectedModel.Folder(_settings.Folder);

    private bool CheckInstalled()
    {
        var folder = ModelFolder;
        // All is true for an empty name list, so a model with no file names counts as installed.
        return SelectedModel.FileNames().All(name => File.Exists(Path.Combine(folder, name)));
    }

    /// <summary>Creates the engine and warms it on a background thread.</summary>
    private async void Prepare()
    {
        // A call made while preparing, or after an engine exists, is ignored.
        if (Preparing || _engine is not null) return;
        var (choice, folder) = (SelectedModel, ModelFolder);
        (Preparing, DownloadStage) = (true, "Подготавливаем модель…");
        Raise(nameof(Preparing), nameof(DownloadStage), nameof(CanDictate), nameof(CanChangeModel));
        try
        {
            // If the factory or the warmup throws, _engine stays null and CanDictate stays false.
            _engine = await Task.Run(() =>
            {
                var engine = _engineFactory(choice, folder);
                // Whisper loads its model lazily; one silent pass now keeps the first dictation quick.
                if (engine is WhisperEngine whisper) whisper.Warmup(CancellationToken.None);
                return engine;
            });
        }
        catch (Exception error)
        {
            AppLog.Error("model-prepare", error);
            Fail("Не удалось подготовить модель. Попробуйте выбрать её снова или перезапустить программу.");
        }
        (Preparing, DownloadStage) = (false, "");
        // Preparing is cleared after success and failure alike.
        Raise(nameof(Preparing), nameof(DownloadStage), nameof(CanDictate), nameof(CanChangeModel));
    }

    private void ShowProgress(int number, int count, long done, long total)
    {
        // E.g. 150 000 000 of 400 000 000 bytes gives 37.5, and a zero total shows 0 rather than
        // NaN or infinity.
        Progress = total > 0 ? done * 100.0 / total : 0;
        // Megabytes are decimal and truncated, so 150 999 999 bytes shows as 150.
        DownloadStage = $"Файл {number} из {count} · {done / 1_000_000} из {total / 1_000_000} МБ";
        Raise(nameof(Progress), nameof(DownloadStage));
    }

    private void SetPhase(DictationPhase phase)
    {
        Phase = phase;
        Raise(nameof(Phase), nameof(CanDictate), nameof(CanChangeModel));
    }

    private void ToIdle()
    {
        // Clearing Finishing here ends the wind-down of a cancelled recognition.
        Finishing = false;
        SetPhase(DictationPhase.Idle);
        Raise(nameof(Finishing));
        Fire(PanelHide);
    }

    /// <summary>An error stays in LocalError and shows as the notice.</summary>
    private void Fail(string message)
    {
        LocalError = message;
        Raise(nameof(LocalError));
        Notify(message);
    }

    private async void Notify(string message)
    {
        // Each notice takes a new number, and after the delay it clears only if no newer notice
        // has replaced it. E.g. with notice 5 and then notice 6 a second later, 5 wakes, sees 6
        // and leaves the text.
        var notice = ++_notice;
        Notice = message;
        Raise(nameof(Notice));
        await Task.Delay(NoticeTime);
        if (notice != _notice) return;
        Notice = "";
        Raise(nameof(Notice));
    }

    private void RaiseInputs()
        => Raise(nameof(AudioInputs), nameof(InputId), nameof(InputName), nameof(InputIsBluetooth), nameof(AutomaticInputId), nameof(AutomaticInputName));

    /// <summary>
    /// Access counts as allowed unless the consent value is exactly Deny, so a missing key or value
    /// also reads as allowed.
    /// </summary>
    private static bool MicrophoneAllowed()
        => Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone",
            "Value", null) as string != "Deny";

    /// <summary>Windows touched from the event handlers may only be used on their own thread.</summary>
    private void OnUi(Action action)
    {
        // On the creating thread, or with no synchronization context, the action runs inline; from
        // any other thread it is posted and runs later.
        if (_ui is null || Environment.CurrentManagedThreadId == _uiThread) action();
        else _ui.Post(_ => action(), null);
    }

    /// <summary>
    /// All names go in one action, so handlers receive them together and in the order given.
    /// </summary>
    private void Raise(params string[] names)
        => OnUi(() => { foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); });

    private void Fire(Action? handler) => OnUi(() => handler?.Invoke());
}
