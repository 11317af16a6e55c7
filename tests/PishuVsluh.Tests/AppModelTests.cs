/*
 * Tests AppModel through fakes for the recorder, the speech engine and the text inserter, with
 * settings kept in a temporary folder that each test instance creates and deletes. Prepared writes
 * empty model files, builds the model with a factory that records the engine it creates, starts
 * local services and waits until preparation ends. Until polls a condition because the model
 * finishes its work asynchronously. Further tests cover a settings reload and the global hotkey.
 */
using PishuVsluh.Engines;
using PishuVsluh.Models;
using PishuVsluh.Services;

namespace PishuVsluh.Tests;

public class AppModelTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    readonly SettingsStore _settings;
    readonly Recorder _recorder = new();
    readonly Paster _paster = new();
    Engine? _engine;

    /// <summary>
    /// Every test starts from the defaults, because the folder is new and settings.json does not
    /// exist yet.
    /// </summary>
    public AppModelTests() => _settings = new SettingsStore(Path.Combine(_folder, "settings.json"));
    public void Dispose() => Directory.Delete(_folder, true);

    sealed class Recorder : IAudioRecorder
    {
        public int Starts;
        public event Action<double>? LevelChanged;
        public event Action? AudioStarted;
        /// <summary>
        /// Raises both events synchronously inside Start, so the model sees a level and the audio
        /// start at once. Starts counts the calls.
        /// </summary>
        public void Start(string inputId) { Starts++; LevelChanged?.Invoke(0.5); AudioStarted?.Invoke(); }
        /// <summary>
        /// Always returns 1600 zero samples, whatever was recorded.
        /// </summary>
        public float[] Stop() => new float[1600];
    }

    sealed class Engine(Func<CancellationToken, string> transcribe) : ISpeechEngine
    {
        public string Language = "";
        public bool Disposed;
        /// <summary>
        /// Keeps the language it was given so a test can check it, and takes its text from the
        /// test's function.
        /// </summary>
        public string Transcribe(float[] samples, string language, CancellationToken token) { Language = language; return transcribe(token); }
        public void Dispose() => Disposed = true;
    }

    sealed class Paster : ITextInserter
    {
        public readonly List<(string, nint)> Inserted = [];
        public Func<uint, bool>? IsDictationTriggerKey { get; set; }
        public bool Ready => true;
        /// <summary>
        /// The fixed handle 42 lets a test check that the text went to the window captured at the
        /// start.
        /// </summary>
        public nint CaptureTarget() => 42;
        public bool Insert(string text, nint target) { Inserted.Add((text, target)); return true; }
        public void Copy(string text) { }
    }

    /// <summary>A model whose files are present, prepared with the test's engine.</summary>
    async Task<AppModel> Prepared(Func<CancellationToken, string> transcribe, bool licenseRequired = false)
    {
        var models = _settings.Model.Folder(_settings.Folder);
        Directory.CreateDirectory(models);
        // Zero-byte files with the engine's own names, in the folder for the default model.
        foreach (var name in _settings.Model.FileNames()) File.WriteAllBytes(Path.Combine(models, name), []);
        var license = new LicenseStore(null, Path.Combine(_folder, "license"), null, null, null);
        // The factory stores each new engine in _engine, so a test can inspect the engine that was
        // created last.
        var model = new AppModel(_settings, licenseRequired, license, false, _recorder, (_, _) => _engine = new Engine(transcribe), _paster);
        model.StartLocalServices();
        await Until(() => !model.Preparing);
        return model;
    }

    static async Task Until(Func<bool> done)
    {
        // At most 500 polls 10 ms apart, about five seconds, before the test fails with "timed
        // out".
        for (var i = 0; !done(); i++) { Assert.True(i < 500, "timed out"); await Task.Delay(10); }
    }

    [Fact]
    public async Task DictationInsertsTheEnginesTextIntoTheRememberedWindow()
    {
        var model = await Prepared(_ => " привет мир ");
        var hidden = false;
        model.PanelHide += () => hidden = true;
        model.Language = "English";
        model.StartDictation();
        Assert.Equal(DictationPhase.Recording, model.Phase);
        model.StopDictation();
        await Until(() => model.Phase == DictationPhase.Result);
        // The engine returned " привет мир ", and both the result and the inserted text are
        // trimmed to "привет мир".
        Assert.Equal("привет мир", model.LastResult);
        Assert.Equal([("привет мир", (nint)42)], _paster.Inserted);
        Assert.Equal("English", _engine!.Language);
        await Until(() => model.Phase == DictationPhase.Idle && hidden);
    }

    [Fact]
    public async Task CancelWhileRecognisingInsertsNothing()
    {
        // Like Parakeet, the engine does not watch the token: its text arrives after the cancel.
        using var gate = new ManualResetEventSlim();
        // The engine waits on the gate for up to five seconds and ignores the token, so its text
        // arrives only after the cancel.
        var model = await Prepared(_ => { gate.Wait(5000); return "поздно"; });
        model.StartDictation();
        model.StopDictation();
        Assert.Equal(DictationPhase.Processing, model.Phase);
        model.CancelDictation();
        // Between the cancel and the engine's return the model is still finishing and refuses a
        // new dictation.
        Assert.True(model.Finishing);
        Assert.False(model.CanDictate);
        gate.Set();
        await Until(() => model.Phase == DictationPhase.Idle && !model.Finishing);
        Assert.Empty(_paster.Inserted);
        Assert.Equal("", model.LastResult);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task EmptyOrFailedRecognitionLeavesANoticeAndInsertsNothing(bool fails)
    {
        // Either whitespace only or an exception, and both must insert nothing and leave a notice;
        // only the exception sets LocalError.
        var model = await Prepared(_ => fails ? throw new InvalidOperationException() : " ");
        model.StartDictation();
        model.StopDictation();
        await Until(() => model.Phase == DictationPhase.Idle);
        Assert.Empty(_paster.Inserted);
        Assert.NotEqual("", model.Notice);
        Assert.Equal(fails, model.LocalError.Length > 0);
    }

    [Theory]
    [InlineData("licence")]
    [InlineData("editing")]
    [InlineData("maintenance")]
    public async Task StartDictationDoesNothingWhileBlocked(string blocker)
    {
        // The licence is required only in the "licence" case, and each case switches on exactly
        // one blocker.
        var model = await Prepared(_ => "текст", blocker == "licence");
        model.EditingShortcut = blocker == "editing";
        model.AudioMaintenance = blocker == "maintenance";
        model.StartDictation();
        Assert.Equal(DictationPhase.Idle, model.Phase);
        Assert.Equal(0, _recorder.Starts);
    }

    [Fact]
    public async Task SelectingAModelReleasesTheOldEngineAndIsSaved()
    {
        var model = await Prepared(_ => "текст");
        model.SelectModel(LocalModelChoice.Parakeet);
        Assert.True(_engine!.Disposed);
        Assert.False(model.Installed);
        Assert.False(model.CanDictate);
        // A fresh SettingsStore reads from disk, which proves the choice was saved and not only
        // held in memory.
        Assert.Equal(LocalModelChoice.Parakeet, new SettingsStore(Path.Combine(_folder, "settings.json")).Model);
    }

    [Fact]
    public void SettingsSurviveAReloadAndACorruptFileGivesTheDefaults()
    {
        var path = Path.Combine(_folder, "settings.json");
        new SettingsStore(path) { Appearance = "Тёмная", LocalSelected = true, InputId = "mic", Language = "English", ShortcutKey = 0x44 }.Save();
        var loaded = new SettingsStore(path);
        Assert.Equal(("Тёмная", true, "mic", "English", 0x44u), (loaded.Appearance, loaded.LocalSelected, loaded.InputId, loaded.Language, loaded.ShortcutKey));
        // Truncated JSON makes deserialisation fail, so the loaded values fall back to the
        // defaults.
        File.WriteAllText(path, "{ \"Appearance\": ");
        loaded = new SettingsStore(path);
        Assert.Equal(("Светлая", false, 0x20u), (loaded.Appearance, loaded.LocalSelected, loaded.ShortcutKey));
    }

    [Fact]
    public async Task TheShortcutTogglesDictationOnceAPressAndOtherKeysPass()
    {
        var model = await Prepared(_ => "текст");
        var hotkeys = new GlobalHotkeyService(model, _settings);
        // The default is Ctrl + Alt with key 0x20, which the label shows as «Пробел».
        Assert.Equal("Ctrl + Alt + Пробел", model.ShortcutLabel);
        // With one of the flags false, the key press passes (false) and starts nothing; key 0x41
        // passes as well.
        Assert.False(hotkeys.OnKey(true, 0x20, true, false, false, false));
        Assert.False(hotkeys.OnKey(true, 0x41, true, true, false, false));
        Assert.True(hotkeys.OnKey(true, 0x20, true, true, false, false));
        await Until(() => model.Phase == DictationPhase.Recording);
        // The auto-repeat and the release are swallowed without acting.
        Assert.True(hotkeys.OnKey(true, 0x20, true, true, false, false));
        Assert.True(hotkeys.OnKey(false, 0x20, true, true, false, false));
        Assert.False(hotkeys.OnKey(false, 0x20, true, true, false, false));
        await Task.Delay(50);
        Assert.Equal(DictationPhase.Recording, model.Phase);
        // The next press stops the recording, the text is inserted, and the recorder was started
        // only once.
        Assert.True(hotkeys.OnKey(true, 0x20, true, true, false, false));
        await Until(() => _paster.Inserted.Count > 0);
        Assert.Equal(1, _recorder.Starts);
    }
}
