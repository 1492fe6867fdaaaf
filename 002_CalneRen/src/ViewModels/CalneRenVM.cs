/*
 * Backs the main window of a tool that flashes firmware and bootloader binaries onto connected
 * controller boards. The view model reads connection data from the model, shows the device's
 * identity fields and fills two lists with the manifest binaries whose hardware and model IDs
 * match the device. Each device operation sets IsOperationInProgress for its duration, which
 * disables every device command through its CanExecute check, and routes progress reports into
 * ProgressReport and Progress. The constructor and the serial connect and disconnect events all
 * lead to SetConnectionData, so the shown data is refreshed when a device comes or goes. A
 * one-second timer and three domain event handlers keep the theme and configuration mode in step
 * with the preferences and permissions models.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using CalneRen.Definitions.BinariesManifest;
using CalneRen.DomainModels;
using CalneRen.Infrastructure;
using CalneRen.Infrastructure.BaseVMs;
using CalneRen.Infrastructure.DomainEvents;
using CalneRen.Infrastructure.Services;
using CalneRen.Infrastructure.Services.MultiLayer;
using CalneRen.Infrastructure.Services.VMLayer;
using CalneRen.Models;
using CalneRen.Views.Pages;
using JaltaRel;
using ProtocolsLibrary.MIDALOR;
using ProtocolsLibrary.MIDALOR.Implementation;
using ProtocolsLibrary.Reporter;
using ExtensionsLibrary;
using SerialLibrary;
using System.Collections.Generic;

namespace CalneRen.ViewModels;

public class CalneRenVM : BaseVM
{
    private string _modelFullName;
    private int _protocolVersion;
    private string _currentMode;
    private string _firmwareVersion;
    private string _firmwareHardwareID;
    private string _firmwareModelID;
    private string _bootloaderVersion;
    private string _bootloaderHardwareID;
    private string _bootloaderModelID;
    /// <summary>
    /// The entry that UpdateFirmware passes to the model; bound to the selection in the firmware
    /// list.
    /// </summary>
    private FirmwareBinaryVM _selectedFirmwareVM;
    /// <summary>
    /// The entry that UpdateBootloader passes to the model; bound to the selection in the
    /// bootloader list.
    /// </summary>
    private BootloaderBinaryVM _selectedBootloaderVM;
    private string _progressReport;
    private double _progress;
    private bool _isOperationInProgress;
    /// <summary>
    /// The dark-mode state last applied by the timer path; TimerEvent compares it with the current
    /// preference to detect a change.
    /// </summary>
    private bool _isDarkMode;
    /// <summary>
    /// Created in the constructor with a 1000 ms interval; its Elapsed handler is TimerEvent.
    /// </summary>
    private System.Timers.Timer _timer;
    /// <summary>
    /// Holds the IDs returned when the connect and disconnect handlers are registered; the
    /// finalizer unregisters each one with them.
    /// </summary>
    private readonly List<Guid> _usbActionGUIDs;

    private readonly CalneRenDM _model;
    /// <summary>
    /// Captured from SynchronizationContext.Current during construction, so it is the thread that
    /// built the view model. The list refreshes and timer theme changes are posted through it, and
    /// the ?. operator skips them when no context was captured.
    /// </summary>
    private readonly SynchronizationContext _uiContext;
    private readonly FileService _fileService;
    private readonly ViewService _viewService;
    private readonly LicensingService _licensingService;
    private readonly IDomainEventService _domainEventService;

    public RelayCommand RebootIntoFirmwareModeCommand { get; }
    public RelayCommand RebootIntoBootloaderModeCommand { get; }
    public RelayCommand UpdateFirmwareCommand { get; }
    public RelayCommand UpdateToLatestFirmwareCommand { get; }
    public RelayCommand WriteCustomFirmwareCommand { get; }
    public RelayCommand UpdateBootloaderCommand { get; }
    public RelayCommand WriteCustomBootloaderCommand { get; }
    public RelayCommand UpdateToLatestBootloaderCommand { get; }
    public RelayCommand ReconnectCommand { get; }
    public RelayCommand ProgramBlankBoardCommand { get; }
    public RelayCommand ProductionProgramBoardCommand { get; }
    public RelayCommand EraseChipCommand { get; }
    public RelayCommand ShowAboutPageCommand { get; }
    public RelayCommand ShowPreferencePageCommand { get; }
    public RelayCommand ShowPermissionPageCommand { get; }
    /// <summary>
    /// Like the other string properties below, the getter turns null into an empty string so
    /// bindings never see null, and the setter raises PropertyChanged only when the value really
    /// changes.
    /// </summary>
    public string ModelFullName
    {
        get { return _modelFullName ?? string.Empty; }
        set
        {
            if (value != _modelFullName)
            {
                _modelFullName = value;
                OnPropertyChanged(nameof(ModelFullName));
            }
        }
    }
    public int ProtocolVersion
    {
        get { return _protocolVersion; }
        set
        {
            if (value != _protocolVersion)
            {
                _protocolVersion = value;
                OnPropertyChanged(nameof(ProtocolVersion));
            }
        }
    }

    public string CurrentMode
    {
        get { return _currentMode ?? string.Empty; }
        set
        {
            if (value != _currentMode)
            {
                _currentMode = value;
                OnPropertyChanged(nameof(CurrentMode));
            }
        }
    }

    public string FirmwareVersion
    {
        get { return _firmwareVersion ?? string.Empty; }
        set
        {
            if (value != _firmwareVersion)
            {
                _firmwareVersion = value;
                OnPropertyChanged(nameof(FirmwareVersion));
            }
        }
    }

    public string FirmwareHardwareID
    {
        get { return _firmwareHardwareID ?? string.Empty; }
        set
        {
            if (value != _firmwareHardwareID)
            {
                _firmwareHardwareID = value;
                OnPropertyChanged(nameof(FirmwareHardwareID));
            }
        }
    }

    public string FirmwareModelID
    {
        get { return _firmwareModelID ?? string.Empty; }
        set
        {
            if (value != _firmwareModelID)
            {
                _firmwareModelID = value;
                OnPropertyChanged(nameof(FirmwareModelID));
            }
        }
    }

    public string BootloaderVersion
    {
        get { return _bootloaderVersion ?? string.Empty; }
        set
        {
            if (value != _bootloaderVersion)
            {
                _bootloaderVersion = value;
                OnPropertyChanged(nameof(BootloaderVersion));
            }
        }
    }

    public string BootloaderHardwareID
    {
        get { return _bootloaderHardwareID ?? string.Empty; }
        set
        {
            if (value != _bootloaderHardwareID)
            {
                _bootloaderHardwareID = value;
                OnPropertyChanged(nameof(BootloaderHardwareID));
            }
        }
    }

    public string BootloaderModelID
    {
        get { return _bootloaderModelID ?? string.Empty; }
        set
        {
            if (value != _bootloaderModelID)
            {
                _bootloaderModelID = value;
                OnPropertyChanged(nameof(BootloaderModelID));
            }
        }
    }

    /// <summary>
    /// Compared by reference, so picking the same entry again raises no notification.
    /// </summary>
    public FirmwareBinaryVM SelectedFirmwareVM
    {
        get { return _selectedFirmwareVM; }
        set
        {
            if (value != _selectedFirmwareVM)
            {
                _selectedFirmwareVM = value;
                OnPropertyChanged(nameof(SelectedFirmwareVM));
            }
        }
    }

    /// <summary>
    /// Cleared and refilled on the UI context by each SetConnectionData call; it holds only
    /// binaries matching the connected device's firmware IDs.
    /// </summary>
    public ObservableCollection<FirmwareBinaryVM> FirmwareVMs { get; set; }

    public BootloaderBinaryVM SelectedBootloaderVM
    {
        get { return _selectedBootloaderVM; }
        set
        {
            if (value != _selectedBootloaderVM)
            {
                _selectedBootloaderVM = value;
                OnPropertyChanged(nameof(SelectedBootloaderVM));
            }
        }
    }

    /// <summary>
    /// Refilled the same way as FirmwareVMs, but filtered on the bootloader IDs.
    /// </summary>
    public ObservableCollection<BootloaderBinaryVM> BootloaderVMs { get; set; }

    public string ProgressReport
    {
        get { return _progressReport ?? string.Empty; }
        set
        {
            if (value != _progressReport)
            {
                _progressReport = value;
                OnPropertyChanged(nameof(ProgressReport));
            }
        }
    }

    public double Progress
    {
        get { return _progress; }
        set
        {
            if (value != _progress)
            {
                _progress = value;
                OnPropertyChanged(nameof(Progress));
            }
        }
    }

    /// <summary>
    /// Acts as the single busy lock for device operations: every command built with the
    /// !IsOperationInProgress predicate is listed below, so the UI re-queries each one when the
    /// flag flips.
    /// </summary>
    public bool IsOperationInProgress
    {
        get { return _isOperationInProgress; }
        set
        {

            if (value != _isOperationInProgress)
            {
                _isOperationInProgress = value;
                OnPropertyChanged(nameof(IsOperationInProgress));
                // The three page commands are left out because they were created with no predicate
                // and do not depend on this flag.
                UpdateFirmwareCommand.RaiseCanExecuteChanged();
                UpdateBootloaderCommand.RaiseCanExecuteChanged();
                ReconnectCommand.RaiseCanExecuteChanged();
                RebootIntoFirmwareModeCommand.RaiseCanExecuteChanged();
                RebootIntoBootloaderModeCommand.RaiseCanExecuteChanged();
                UpdateToLatestFirmwareCommand.RaiseCanExecuteChanged();
                UpdateToLatestBootloaderCommand.RaiseCanExecuteChanged();
                ProgramBlankBoardCommand.RaiseCanExecuteChanged();
                ProductionProgramBoardCommand.RaiseCanExecuteChanged();
                WriteCustomFirmwareCommand.RaiseCanExecuteChanged();
                WriteCustomBootloaderCommand.RaiseCanExecuteChanged();
                EraseChipCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Stored in PermissionsDM.BuildType rather than in a field, with no change check, so every set
    /// raises PropertyChanged. The Release value makes the update methods ask for the flash warning
    /// first.
    /// </summary>
    public Models.Configuration ConfigurationMode
    {
        get { return _model.PermissionsDM.BuildType; }
        set
        {
            _model.PermissionsDM.BuildType = value;
            OnPropertyChanged(nameof(ConfigurationMode));
        }
    }

    public CalneRenVM(CalneRenDM model, ViewService viewService, FileService fileService, IDomainEventService domainEventService, LicensingService licensingService)
    {
        _viewService = viewService;
        _fileService = fileService;
        _licensingService = licensingService;
        _uiContext = SynchronizationContext.Current;
        _model = model;
        _domainEventService = domainEventService;


        // The preferred configuration is applied if it is licensed, or if the user has not yet
        // been warned about it. Example: an unlicensed preference with HasWarned false is applied
        // once and HasWarned becomes true; on the next start the else branch runs and the build
        // type stays as it was.
        if (_licensingService.ValidAccessExists(_model.PreferencesDM.CurrentConfiguration) || _model.PreferencesDM.HasWarned == false)
        {
            ConfigurationMode = _model.PreferencesDM.CurrentConfiguration;
            _model.PreferencesDM.HasWarned = !_licensingService.ValidAccessExists(_model.PreferencesDM.CurrentConfiguration);
        }
        else
        {
            // Assigning BuildType to itself changes nothing but still raises PropertyChanged for
            // ConfigurationMode.
            ConfigurationMode = _model.PermissionsDM.BuildType;
            _model.PreferencesDM.HasWarned = !_licensingService.ValidAccessExists(_model.PreferencesDM.CurrentConfiguration);
        }

        // Not awaited. The list updates in SetConnectionData are queued through Post instead of
        // run inline, so they can use FirmwareVMs and BootloaderVMs, which are only created on the
        // next lines.
        InitializeAsync();
        FirmwareVMs = new();
        BootloaderVMs = new();

        // The command parameter is ignored. Each device command is executable only while no other
        // operation holds IsOperationInProgress.
        this.UpdateFirmwareCommand = new((_) => { UpdateFirmware(); }, (_) => { return !IsOperationInProgress; });
        this.WriteCustomFirmwareCommand = new((_) => { WriteCustomFirmware(); }, (_) => { return !IsOperationInProgress; });
        this.UpdateToLatestFirmwareCommand = new((_) => { UpdateToLatestFirmware(); }, (_) => { return !IsOperationInProgress; });
        this.UpdateBootloaderCommand = new((_) => { UpdateBootloader(); }, (_) => { return !IsOperationInProgress; });
        this.WriteCustomBootloaderCommand = new((_) => { WriteCustomBootloader(); }, (_) => { return !IsOperationInProgress; });
        this.UpdateToLatestBootloaderCommand = new((_) => { UpdateToLatestBootloader(); }, (_) => { return !IsOperationInProgress; });
        this.ReconnectCommand = new((_) => { Reconnect(); }, (_) => { return !IsOperationInProgress; });
        this.RebootIntoFirmwareModeCommand = new((_) => { RebootIntoFirmwareMode(); }, (_) => { return !IsOperationInProgress; });
        this.RebootIntoBootloaderModeCommand = new((_) => { RebootIntoBootloaderMode(); }, (_) => { return !IsOperationInProgress; });
        this.ProgramBlankBoardCommand = new((_) => { ProgramBoard(); }, (_) => { return !IsOperationInProgress; });
        this.ProductionProgramBoardCommand = new((_) => { ProductionProgram(); }, (_) => { return !IsOperationInProgress; });
        this.EraseChipCommand = new((_) => { EraseChip(); }, (_) => { return !IsOperationInProgress; });
        // No predicate is given, so these page commands are not gated by the busy flag.
        this.ShowAboutPageCommand = new((_) => { ShowAboutPage(); }, null);
        this.ShowPreferencePageCommand = new((_) => { ShowPreferencePage(); }, null);
        this.ShowPermissionPageCommand = new((_) => { ShowPermissionPage(); }, null);


        // The flag is seeded before the timer starts, so the first tick finds no difference unless
        // the preference changes. SetTheme then applies the current theme once at startup.
        _isDarkMode = _model.PreferencesDM.IsDarkMode();
        _timer = new(1000);
        StartTimer();
        SetTheme();

        // SetConnectionData is the handler for both connect and disconnect, so either event
        // re-reads the device and rebuilds the binary lists.
        this._usbActionGUIDs = new()
        {
            SerialOperations.RegisterSerialEvent(SerialEventType.DeviceConnected, SetConnectionData),
            SerialOperations.RegisterSerialEvent(SerialEventType.DeviceDisconnected, SetConnectionData)
        };

        // Only a change raised by this model's PreferencesDM reapplies the theme at once.
        // _isDarkMode is not touched here, so the next timer tick also sees a difference,
        // reapplies the same theme and toggles the flag into agreement.
        _domainEventService.Register<AppModeUpdateDE>((AppModeUpdateDE appModeUpdateDE) =>
        {
            if (appModeUpdateDE.Source == _model.PreferencesDM)
            {
                SetTheme();
            }
        });

        // ConfigurationMode reads BuildType directly, so raising PropertyChanged is enough to
        // refresh bindings when PermissionsDM changes it.
        _domainEventService.Register<PermissionsBuildTypeUpdateDE>((PermissionsBuildTypeUpdateDE permissionsBuildTypeUpdateDE) =>
        {
            if (permissionsBuildTypeUpdateDE.Source == _model.PermissionsDM)
            {
                OnPropertyChanged(nameof(ConfigurationMode));
            }
        });

        // The source is compared with PermissionsDM. On a match, HasWarned is reset and the new
        // value is stored as CurrentConfiguration. ConfigurationMode itself is not changed here;
        // the stored value is what the constructor's license check reads.
        _domainEventService.Register<PreferredConfigurationUpdateDE>((PreferredConfigurationUpdateDE preferredConfigurationUpdateDE) =>
        {
            if (preferredConfigurationUpdateDE.Source == _model.PermissionsDM)
            {
                _model.PreferencesDM.HasWarned = false;
                _model.PreferencesDM.CurrentConfiguration = preferredConfigurationUpdateDE.New;
            }
        });
    }

    ~CalneRenVM()
    {
        // Passes each stored registration ID back to SerialOperations.
        _usbActionGUIDs.ForEach(SerialOperations.UnregisterSerialEvent);
    }

    /// <summary>
    /// An async void wrapper that lets the constructor start the first connection read without
    /// awaiting it.
    /// </summary>
    async void InitializeAsync()
    {
        await SetConnectionData();
    }

    /// <summary>
    /// Reads the connection data once, copies it into the display properties, then posts two list
    /// rebuilds. Versions are (major, minor) tuples printed as "major.minor", so (2, 5) becomes
    /// "2.5". GetDescription turns each enum value into display text.
    /// </summary>
    async Task SetConnectionData()
    {
        MIDALORConnectionData connectionData = await _model.GetConnectionData();

        ModelFullName = connectionData.ModelFullName ?? string.Empty;
        ProtocolVersion = connectionData.ProtocolVersion;
        CurrentMode = ExtensionsProvider.GetDescription(connectionData.RunningBinaryType);
        FirmwareVersion = $"{connectionData.FirmwareVersion.Item1}.{connectionData.FirmwareVersion.Item2}";
        FirmwareHardwareID = ExtensionsProvider.GetDescription(connectionData.FirmwareHardwareID);
        FirmwareModelID = ExtensionsProvider.GetDescription(connectionData.FirmwareModelID);
        BootloaderVersion = $"{connectionData.BootloaderVersion.Item1}.{connectionData.BootloaderVersion.Item2}";
        BootloaderHardwareID = ExtensionsProvider.GetDescription(connectionData.BootloaderHardwareID);
        BootloaderModelID = ExtensionsProvider.GetDescription(connectionData.BootloaderModelID);

        // A firmware binary is listed only if both its HardwareID and its ModelID equal the
        // device's firmware IDs. A binary for the same hardware but another model ID is left out.
        // SelectedFirmwareVM is not reset by the rebuild.
        _uiContext?.Post(_ =>
        {
            FirmwareVMs.Clear();
            foreach (FirmwareBinaryVM firmwareBinaryVM in _fileService.BinariesManifest.FirmwareBinaries
                .Where(firmware => firmware.HardwareID == connectionData.FirmwareHardwareID)
                .Where(firmware => firmware.ModelID == connectionData.FirmwareModelID)
                .Select(firmwareBinary => new FirmwareBinaryVM(firmwareBinary)))
            {
                FirmwareVMs.Add(firmwareBinaryVM);
            }

        }, null);

        // Same filter as above, matched against the device's bootloader IDs instead of the
        // firmware IDs.
        _uiContext?.Post(_ =>
        {
            BootloaderVMs.Clear();
            foreach (var bootloaderBinaryVM in _fileService.BinariesManifest.BootloaderBinaries
                .Where(bootloader => bootloader.HardwareID == connectionData.BootloaderHardwareID)
                .Where(bootloader => bootloader.ModelID == connectionData.BootloaderModelID)
                .Select(bootloaderBinary => new BootloaderBinaryVM(bootloaderBinary)))
            {
                BootloaderVMs.Add(bootloaderBinaryVM);
            }
        }, null);
    }

    /// <summary>
    /// Flashes the entry chosen in the firmware list. If nothing is selected, GetModel is called on
    /// null, and the resulting exception is shown on the error page like any other failure.
    /// </summary>
    async void UpdateFirmware()
    {
        // Each report replaces the message and the progress value, so bindings show only the
        // latest step.
        ProgressReporter progressReporter = new((report) =>
        {
            ProgressReport = report.Message;
            Progress = report.Progress;
        });

        try
        {
            // The flag is set inside the try, so the finally block clears it on success, on
            // failure and on a cancelled warning.
            IsOperationInProgress = true;

            // Release builds must confirm the flash warning first. Returning from inside the
            // try still runs the finally block, so the in-progress flag is cleared on cancel.
            if (ConfigurationMode == Models.Configuration.Release)
            {
                if (_viewService.ShowView(new FlashWarningFormVM(), true) == false)
                {
                    return;
                }
            }

            await _model.WriteFirmware(SelectedFirmwareVM.GetModel(), progressReporter);
        }
        catch (Exception ex)
        {
            // The error page is modal and runs before the finally block, so the device commands
            // stay disabled until the user closes it.
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Firmware Flash Error", $"An error occurred flashing firmware", ex), true);
        }
        finally
        {
            IsOperationInProgress = false;
            // Called after the flag is cleared, on every exit path including an early return.
            progressReporter.Complete();
        }
    }

    /// <summary>
    /// Flashes a .bin file picked by the user. Unlike the update paths, no flash warning is asked
    /// for here, whatever ConfigurationMode is.
    /// </summary>
    async void WriteCustomFirmware()
    {
        ProgressReporter progressReporter = new((report) =>
        {
            ProgressReport = report.Message;
            Progress = report.Progress;
        });

        try
        {
            IsOperationInProgress = true;

            OpenFileDialog openFileDialog = new()
            {
                Title = "Select Binary",
                Filter = "Binary files (*.bin)|*.bin"
            };

            // ShowDialog returns false or null when the dialog is closed without a choice. Only
            // true proceeds, so a cancel just falls through to the finally block.
            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                await _model.WriteFirmware(openFileDialog.FileName, progressReporter);
            }
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Firmware Flash Error", $"An error occurred flashing firmware", ex), true);
        }
        finally
        {
            IsOperationInProgress = false;
            progressReporter.Complete();
        }
    }

    /// <summary>
    /// The latest firmware is fetched before the Release warning, so a fetch failure reaches the
    /// error page without the warning being shown, and a cancelled warning discards the fetched
    /// result.
    /// </summary>
    async void UpdateToLatestFirmware()
    {
        ProgressReporter progressReporter = new((report) =>
        {
            ProgressReport = report.Message;
            Progress = report.Progress;
        });

        try
        {
            IsOperationInProgress = true;
            FirmwareBinaryDefinition firmware = await _model.GetLatestFirmware();

            if (ConfigurationMode == Models.Configuration.Release)
            {
                if (_viewService.ShowView(new FlashWarningFormVM(), true) == false)
                {
                    return;
                }
            }

            await _model.WriteFirmware(firmware, progressReporter);
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Firmware Flash Error", $"An error occurred flashing firmware", ex), true);
        }
        finally
        {
            IsOperationInProgress = false;
            progressReporter.Complete();
        }
    }

    /// <summary>
    /// Same sequence as UpdateFirmware, for the bootloader list selection; failures use the
    /// bootloader error text.
    /// </summary>
    async void UpdateBootloader()
    {
        ProgressReporter progressReporter = new((report) =>
        {
            ProgressReport = report.Message;
            Progress = report.Progress;
        });


        try
        {
            IsOperationInProgress = true;

            if (ConfigurationMode == Models.Configuration.Release)
            {
                if (_viewService.ShowView(new FlashWarningFormVM(), true) == false)
                {
                    return;
                }
            }

            await _model.WriteBootloader(SelectedBootloaderVM.GetModel(), progressReporter);
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Bootloader Flash Error", $"An error occurred flashing bootloader", ex), true);
        }
        finally
        {
            IsOperationInProgress = false;
            progressReporter.Complete();
        }
    }

    /// <summary>
    /// Same file-dialog flow as WriteCustomFirmware, writing the chosen file as a bootloader. No
    /// flash warning is shown.
    /// </summary>
    async void WriteCustomBootloader()
    {
        ProgressReporter progressReporter = new((report) =>
        {
            ProgressReport = report.Message;
            Progress = report.Progress;
        });

        try
        {
            IsOperationInProgress = true;

            OpenFileDialog openFileDialog = new()
            {
                Title = "Select Binary",
                Filter = "Binary files (*.bin)|*.bin"
            };

            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                await _model.WriteBootloader(openFileDialog.FileName, progressReporter);
            }
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Bootloader Flash Error", $"An error occurred flashing bootloader", ex), true);
        }
        finally
        {
            IsOperationInProgress = false;
            progressReporter.Complete();
        }
    }

    /// <summary>
    /// Mirrors UpdateToLatestFirmware: fetch first, then the Release warning, then the write.
    /// </summary>
    async void UpdateToLatestBootloader()
    {
        ProgressReporter progressReporter = new((report) =>
        {
            ProgressReport = report.Message;
            Progress = report.Progress;
        });

        try
        {
            IsOperationInProgress = true;

            BootloaderBinaryDefinition bootloader = await _model.GetLatestBootloader();

            if (ConfigurationMode == Models.Configuration.Release)
            {
                if (_viewService.ShowView(new FlashWarningFormVM(), true) == false)
                {
                    return;
                }
            }

            await _model.WriteBootloader(bootloader, progressReporter);
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Bootloader Flash Error", $"An error occurred flashing bootloader", ex), true);
        }
        finally
        {
            IsOperationInProgress = false;
            progressReporter.Complete();
        }
    }

    /// <summary>
    /// Has no progress reporter; only the busy flag guards the reboot while it runs.
    /// </summary>
    async void RebootIntoFirmwareMode()
    {
        try
        {
            IsOperationInProgress = true;
            await _model.RebootIntoFirmwareMode();
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Firmware Reboot Error", $"An error occurred rebooting into firmware mode", ex), true);
        }
        finally
        {
            IsOperationInProgress = false;
        }
    }

    /// <summary>
    /// Bootloader counterpart of RebootIntoFirmwareMode, with its own error text.
    /// </summary>
    async void RebootIntoBootloaderMode()
    {
        try
        {
            IsOperationInProgress = true;
            await _model.RebootIntoBootloaderMode();
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Bootloader Reboot Error", $"An error occurred rebooting into bootloader mode", ex), true);
        }
        finally
        {
            IsOperationInProgress = false;
        }
    }

    /// <summary>
    /// Blanks every identity field first, so stale values are not shown while the device is read
    /// again. IsOperationInProgress is not set here, so the device commands stay enabled during the
    /// reconnect.
    /// </summary>
    async void Reconnect()
    {
        try
        {
            ModelFullName = string.Empty;
            ProtocolVersion = 0;
            CurrentMode = string.Empty;
            FirmwareVersion = string.Empty;
            FirmwareHardwareID = string.Empty;
            FirmwareModelID = string.Empty;
            BootloaderVersion = string.Empty;
            BootloaderHardwareID = string.Empty;
            BootloaderModelID = string.Empty;
            // Awaited here, unlike the call from InitializeAsync, so a failure to read the device
            // lands in the catch block below.
            await SetConnectionData();
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Reconnect Error", $"An error occurred connecting to controller", ex), true);
        }
    }

    /// <summary>
    /// Selecting UNKNOWN means the user cancelled, and nothing is flashed.
    /// </summary>
    void ProgramBoard()
    {
        // The reporter is created and completed in the finally block, but it is not passed to the
        // ATMEL call.
        ProgressReporter progressReporter = new((report) =>
        {
            ProgressReport = report.Message;
            Progress = report.Progress;
        });

        try
        {
            IsOperationInProgress = true;

            BoardSelectionFormVM vm = new();
            HardwareID result = _viewService.ShowView(vm, true);
            if (result != HardwareID.UNKNOWN)
            {
                // The call is not awaited, so the finally block clears the busy flag as soon as
                // the call returns.
                _model.ATMELFlashBootloader(result);
            }
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Program Board Error", $"An error occurred programming board", ex), true);
        }
        finally
        {
            IsOperationInProgress = false;
            progressReporter.Complete();
        }
    }

    /// <summary>
    /// Runs the full production sequence: pick a board, flash the bootloader over ATMEL, pause,
    /// write the newest matching firmware, read the device back, write the newest matching
    /// bootloader, then confirm. Any step that throws stops the rest and shows the error page.
    /// </summary>
    async void ProductionProgram()
    {
        ProgressReporter progressReporter = new((report) =>
        {
            ProgressReport = report.Message;
            Progress = report.Progress;
        });

        try
        {
            IsOperationInProgress = true;

            BoardSelectionFormVM vm = new();
            HardwareID result = _viewService.ShowView(vm, true);
            if (result != HardwareID.UNKNOWN)
            {
                _model.ATMELFlashBootloader(result);
                // A fixed pause of 10000 ms, ten seconds, between the ATMEL flash and the first
                // firmware write.
                await Task.Delay(10000);

                // For the two ATmega2560 hardware IDs, only firmware whose ModelID is Undefined
                // qualifies; for other hardware, any model ID does. The newest version wins by
                // major, then minor: from 1.9, 2.0 and 2.3, 2.3 is chosen. First throws
                // InvalidOperationException when nothing matches, which reaches the error page.
                if (result == HardwareID.Proto_ATmega2560 || result == HardwareID.ATmega2560)
                {
                    FirmwareBinaryDefinition firmware = _fileService.BinariesManifest.FirmwareBinaries
                    .Where(firmware => firmware.HardwareID == result)
                    .Where(firmware => firmware.ModelID == ModelID.Undefined)
                    .OrderByDescending(firmware => firmware.Version.Item1)
                    .ThenByDescending(firmware => firmware.Version.Item2)
                    .First();
                    await _model.WriteFirmware(firmware, progressReporter);
                }
                else
                {
                    FirmwareBinaryDefinition firmware = _fileService.BinariesManifest.FirmwareBinaries
                    .Where(firmware => firmware.HardwareID == result)
                    .OrderByDescending(firmware => firmware.Version.Item1)
                    .ThenByDescending(firmware => firmware.Version.Item2)
                    .First();
                    await _model.WriteFirmware(firmware, progressReporter);
                }

                // The device is read again after the firmware write, so the bootloader is chosen
                // from the IDs the board now reports. The filter pairs the reported bootloader
                // model ID with the reported firmware hardware ID.
                MIDALORConnectionData connectionData = await _model.GetConnectionData();
                BootloaderBinaryDefinition bootloader = _fileService.BinariesManifest.BootloaderBinaries
                    .Where(bootloader => bootloader.ModelID == connectionData.BootloaderModelID)
                    .Where(bootloader => bootloader.HardwareID == connectionData.FirmwareHardwareID)
                    .OrderByDescending(bootloader => bootloader.Version.Item1)
                    .ThenByDescending(bootloader => bootloader.Version.Item2)
                    .First();
                await _model.WriteBootloader(bootloader, progressReporter);

                // Reached only after both writes finish without throwing.
                MessageBox.Show("The board was successfully programed", "Program Board Success");
            }
            else
            {
                // Cancelling the board selection returns UNKNOWN. That path ends up in the error
                // page with this message, not as a silent cancel.
                throw new Exception("Cannot program hardware type " + result.GetDescription());
            }

        }
        catch (Exception ex)
        {
            // Covers the cancelled selection, a missing manifest entry and any write failure
            // alike.
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Program Board Error", $"An error occurred programming board", ex), true);
        }
        finally
        {
            IsOperationInProgress = false;
            progressReporter.Complete();
        }
    }

    /// <summary>
    /// The selection form returns UNKNOWN on cancel, and then no erase happens.
    /// </summary>
    void EraseChip()
    {
        // Same selection pattern as ProgramBoard. The erase runs without a progress reporter, and
        // an UNKNOWN result skips it.
        try
        {
            IsOperationInProgress = true;

            BoardSelectionFormVM vm = new();
            HardwareID result = _viewService.ShowView(vm, true);
            if (result != HardwareID.UNKNOWN)
            {
                // Not awaited, so the busy flag is cleared as soon as this call returns.
                _model.ATMELEraseChip(result);
            }
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Erase Chip Error", $"An error occurred erasing chip", ex), true);
        }
        finally
        {
            IsOperationInProgress = false;
        }
    }

    /// <summary>
    /// Opens the about page modally; any exception while building or showing it goes to the error
    /// page instead.
    /// </summary>
    void ShowAboutPage()
    {
        try
        {
            AboutPageVM vm = new(_model, _viewService, _fileService);
            _viewService.ShowView<AboutPage>(vm, true);
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("About Page Error", $"An error occurred viewing about page", ex), true);
        }
    }

    /// <summary>
    /// Gives the preferences page the domain event service, so its changes reach the handlers
    /// registered in the constructor.
    /// </summary>
    void ShowPreferencePage()
    {
        try
        {
            PreferencesPageVM vm = new(_model.PreferencesDM, _domainEventService, _licensingService);
            _viewService.ShowView<PreferencesPage>(vm, true);
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Preference Page Error", $"An error occurred viewing preference page", ex), true);
        }
    }

    /// <summary>
    /// AutoReset makes the timer fire every 1000 ms until it is disabled. System.Timers.Timer
    /// raises Elapsed on a thread-pool thread, which is why TimerEvent posts its UI work.
    /// </summary>
    void StartTimer()
    {
        _timer.Elapsed += new System.Timers.ElapsedEventHandler(TimerEvent);
        _timer.AutoReset = true;
        _timer.Enabled = true;
    }

    /// <summary>
    /// Toggling works because the post only happens when the flag and the preference differ, so one
    /// flip brings them back into agreement. Example: the flag is false and the preference turns
    /// dark, so SetTheme loads the dark styles and the flag becomes true.
    /// </summary>
    void TimerEvent(object source, System.Timers.ElapsedEventArgs e)
    {
        if (_isDarkMode != _model.PreferencesDM.IsDarkMode())
        {
            _uiContext?.Post(_ =>
            {
                SetTheme();
                _isDarkMode = !_isDarkMode;
            }, null);
        }
    }

    /// <summary>
    /// Unlike the preferences page, this page also gets the view service, so it can open further
    /// views itself.
    /// </summary>
    void ShowPermissionPage()
    {
        try
        {
            PermissionsPageVM vm = new(_model.PermissionsDM, _domainEventService, _licensingService, _viewService);
            _viewService.ShowView<PermissionsPage>(vm, true);
        }
        catch (Exception ex)
        {
            _viewService.ShowView<ErrorPage>(new ErrorPageVM("Permission Page Error", $"An error occurred viewing permission page", ex), true);
        }
    }

    void SetTheme()
    {
        // Every merged dictionary holding a "ThemeID" key is removed, so at most the one added
        // below remains. ToList takes a copy because removing items while enumerating the live
        // collection would throw.
        foreach (var dict in Application.Current.Resources.MergedDictionaries.Where(dictionary => dictionary.Contains("ThemeID")).ToList())
        {
            Application.Current.Resources.MergedDictionaries.Remove(dict);
        }

        ResourceDictionary themeResourceDictionary;

        // The preference is read again here rather than taken from _isDarkMode, so the theme
        // always follows the current setting.
        if (_model.PreferencesDM.IsDarkMode() == true)
        {
            themeResourceDictionary = new() { Source = new Uri("../Resources/ResourceDictionaries/DarkModeStyles.xaml", UriKind.Relative) };
        }
        else
        {
            themeResourceDictionary = new() { Source = new Uri("../Resources/ResourceDictionaries/LightModeStyles.xaml", UriKind.Relative) };
        }

        // The URI is relative, so it resolves against the application's base location. The new
        // dictionary is removed on the next call only if its file defines ThemeID.
        Application.Current.Resources.MergedDictionaries.Add(themeResourceDictionary);
    }
}
