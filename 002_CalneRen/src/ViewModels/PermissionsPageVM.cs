/*
 * Backs a permissions page that lets the user choose a build configuration, import licence files
 * or access codes, and write a request token to disk. The selectable list and the chosen
 * configuration live in the shared PermissionsDM. Changes coming from elsewhere arrive as domain
 * events filtered to that same model instance, and the page then refreshes its bindings or
 * rebuilds its list. Closing happens through SignalClose, either directly or after the licence
 * check in EnterKey passes.
 */
using JaltaRel;
using CalneRen.DomainModels;
using CalneRen.Infrastructure;
using CalneRen.Infrastructure.BaseVMs;
using CalneRen.Infrastructure.DomainEvents;
using CalneRen.Infrastructure.Services;
using CalneRen.Infrastructure.Services.VMLayer;
using CalneRen.Models;
using CalneRen.Views.Pages;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;


namespace CalneRen.ViewModels;
public class PermissionsPageVM : BaseVM
{
    public RelayCommand EnterKeyCommand { get; }
    public RelayCommand CloseWindowCommand { get; }
    public RelayCommand ImportAccessTokenCommand { get; }
    public RelayCommand ImportAccessCodeCommand { get; }
    public RelayCommand GenerateRequestTokenCommand { get; }
    public RelayCommand ClearInvalidAccessTokensCommand { get; }

    public ObservableCollection<Configuration> Configurations { get; set; }
    /// <summary>
    /// The setter raises the preference event with the new and old values before checking anything.
    /// BuildType changes only when a valid access exists for the chosen value or the value is not
    /// below OriginalBuildType. The notification fires even when the change is rejected, so a bound
    /// selector re-reads the unchanged BuildType and returns to it.
    /// </summary>
    public Configuration CurrentConfiguration
    {
        get => _permissionsDM.BuildType;
        set
        {
            _domainEventService.Raise(new PreferredConfigurationUpdateDE(_permissionsDM, value, _permissionsDM.BuildType));
            if (_licensingService.ValidAccessExists(value) || value >= _permissionsDM.OriginalBuildType)
            {
                _permissionsDM.BuildType = value;
            }
            OnPropertyChanged(nameof(CurrentConfiguration));
        }
    }
    
    private readonly LicensingService _licensingService;
    private readonly IDomainEventService _domainEventService;
    private readonly ViewService _viewService;
    private readonly SynchronizationContext? _uiContext;
    private PermissionsDM _permissionsDM { get; set; }


    public PermissionsPageVM(PermissionsDM permissionsDM, IDomainEventService domainEventService, LicensingService licensingService, ViewService viewService)
    {
        _permissionsDM = permissionsDM;
        _licensingService = licensingService;
        _domainEventService = domainEventService;
        _viewService = viewService;

        // This is captured on the constructing thread so that list rebuilds can be posted back to
        // it. If the VM is built where no context exists, it stays null and
        // ValidConfigurationsUpdateDE rebuilds are skipped.
        _uiContext = SynchronizationContext.Current;
        Configurations = new ObservableCollection<Configuration>(_permissionsDM.ValidConfigurations.Order().ToList());

        CloseWindowCommand = new RelayCommand(_ => { CloseWindow(); });
        EnterKeyCommand = new RelayCommand(_ => { EnterKey(); });
        ImportAccessTokenCommand = new RelayCommand(_ => { ImportAccessToken(); });
        ImportAccessCodeCommand = new RelayCommand(_ => { ImportAccessCode(); });
        GenerateRequestTokenCommand = new RelayCommand(_ => { GenerateRequestToken(); });
        ClearInvalidAccessTokensCommand = new RelayCommand(_ => { ClearInvalidAccessTokens(); });

        _domainEventService.Register((PermissionsBuildTypeUpdateDE permissionsBuildTypeUpdateDomainEvent) =>
        {
            if (permissionsBuildTypeUpdateDomainEvent.Source == _permissionsDM)
            {
                OnPropertyChanged(nameof(CurrentConfiguration));
            }
        });
        // Configurations is bound to the view, so the rebuild is posted to the captured context.
        // BuildType is saved before Clear and written back afterwards, which keeps the selection
        // the same across the rebuild.
        _domainEventService.Register((ValidConfigurationsUpdateDE validConfigurationsUpdateDE) =>
        {
            _uiContext?.Post(_ =>
            {
                if (validConfigurationsUpdateDE.Source == _permissionsDM)
                {
                    var currentConfiguration = _permissionsDM.BuildType;
                    Configurations.Clear();
                    foreach (var configuration in validConfigurationsUpdateDE.New.Order())
                    {
                        Configurations.Add(configuration);
                    }

                    _permissionsDM.BuildType = currentConfiguration;
                }
            }, null);
        });
        _domainEventService.Register((LicenseExpiredUpdateDE licenseExpiredUpdateDE) =>
        {
            if (licenseExpiredUpdateDE.Source == _permissionsDM)
            {
                _viewService.ShowMessage(licenseExpiredUpdateDE.Message);
            }
        });
    }

    private void CloseWindow()
    {
        SignalClose = true;
    }
    private bool ValidateAccessTokens()
    {
        ClearErrors(nameof(EnterKeyCommand));
        // This is the same rule the CurrentConfiguration setter enforces, so it only fails when
        // the current value is below OriginalBuildType and no valid access covers it. HasErrors
        // may also count errors under other keys.
        if (!_licensingService.ValidAccessExists(CurrentConfiguration) && CurrentConfiguration < _permissionsDM.OriginalBuildType)
        {
            AddError(nameof(EnterKeyCommand), "You must import a valid license");
        }

        return !HasErrors;
    }
    private void EnterKey()
    {
        if (ValidateAccessTokens())
        {
            CloseWindow();
        }
    }
    private void ImportAccessToken()
    {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog();
        openFileDialog.DefaultExt = ".lic";
        openFileDialog.Filter = "License Files (.lic)|*.lic";
        openFileDialog.FileName = "PrefLic.lic";

        // Cancelling the dialog does nothing. On confirmation the file is handed to the licensing
        // service and also parsed locally, and a valid token's access level is added as a
        // selectable configuration.
        if (openFileDialog.ShowDialog() == true)
        {
            var accessToken = openFileDialog.FileName;
            _licensingService.ImportAccessToken(accessToken);

            var access = new AccessToken(accessToken);
            if (access.IsValid())
            {
                _permissionsDM.InsertConfiguration((Configuration)access.GetAccessLevel());
            }
        }
    }
    private void ImportAccessCode()
    {
        _viewService.ShowView<AccessCodePage>(new AccessCodePageVM(_licensingService, _permissionsDM), true);
    }
    private void GenerateRequestToken()
    {
        var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
        saveFileDialog.FileName = "RequestToken";
        saveFileDialog.Filter = "License Files|*.lic";
        if (saveFileDialog.ShowDialog() == true)
        {
            // The request token is newly generated on each call, and any existing file at the
            // chosen path is overwritten.
            File.WriteAllText(saveFileDialog.FileName, AccessToken.GenerateRequestToken().ExportToString());
        }
    }
    private void ClearInvalidAccessTokens()
    {
        _licensingService.ClearInvalidAccessKeys();
    }
}
