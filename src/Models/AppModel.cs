// SKELETON (issue 5, with the model part of issue 4, replaces this file)
using System.ComponentModel;
using PishuVsluh.Engines;
using PishuVsluh.Services;

namespace PishuVsluh.Models;

public enum DictationPhase { Idle, Recording, Processing, Result }

public sealed class AppModel : INotifyPropertyChanged
{
    /// <param name="systemDevices">true: inputs and the microphone permission are read from Windows;
    /// false (tests): no device is queried and the microphone counts as present.</param>
    public AppModel(SettingsStore settings, bool licenseRequired, LicenseStore? license, bool systemDevices,
        IAudioRecorder? recorder, Func<LocalModelChoice, string, ISpeechEngine>? engineFactory, ITextInserter? inserter)
        => throw new NotImplementedException();

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? PanelShow;
    public event Action? PanelHide;

    public DictationPhase Phase { get; }
    public bool RecordingReady { get; }
    public int RecordingElapsedSeconds { get; }
    public double AudioLevel { get; }
    public bool Finishing { get; }
    public string LastResult { get; } = "";
    public string LocalError { get; } = "";
    public string InsertionStatus { get; } = "";
    public bool InsertionReady { get; }
    public string Notice { get; } = "";
    public bool Microphone { get; }
    public bool CanDictate { get; }
    public bool LocalSelected { get; set; }
    /// <summary>«Светлая» or «Тёмная»; saved; App watches it.</summary>
    public string Appearance { get; set; } = "Светлая";
    /// <summary>«Русский», «English» or «Автоматически»; saved; handed to the engine.</summary>
    public string Language { get; set; } = "Русский";
    public string SettingsTab { get; set; } = "Модели";
    public bool EditingShortcut { get; set; }
    public bool AudioMaintenance { get; set; }
    public string ShortcutLabel { get; } = "";
    public void UpdateShortcutLabel() => throw new NotImplementedException();

    public IReadOnlyList<AudioInput> AudioInputs { get; } = [];
    public string InputId { get; } = "";
    public string InputName { get; } = "";
    public bool InputIsBluetooth { get; }
    public string AutomaticInputId { get; } = "";
    public string AutomaticInputName { get; } = "";
    public void RefreshInputs() => throw new NotImplementedException();
    public void SelectInput(string id) => throw new NotImplementedException();
    public void RefreshPermissions() => throw new NotImplementedException();
    public void RequestMicrophone() => throw new NotImplementedException();

    public void StartDictation() => throw new NotImplementedException();
    public void StopDictation() => throw new NotImplementedException();
    public void CancelDictation() => throw new NotImplementedException();
    public void CopyResult() => throw new NotImplementedException();
    public void StartLocalServices() => throw new NotImplementedException();
    public void Shutdown() => throw new NotImplementedException();
    public ITextInserter Inserter { get; } = null!;

    // The local model (issue 4).
    public LocalModelChoice SelectedModel { get; }
    public bool CanChangeModel { get; }
    public void SelectModel(LocalModelChoice choice) => throw new NotImplementedException();
    public bool Installed { get; }
    public bool Downloading { get; }
    public bool Preparing { get; }
    public bool CanCancelDownload { get; }
    /// <summary>0-100 for the ProgressBar.</summary>
    public double Progress { get; }
    public string DownloadStage { get; } = "";
    public void StartDownload() => throw new NotImplementedException();
    public void CancelDownload() => throw new NotImplementedException();
}
