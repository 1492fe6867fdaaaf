/*
 * Decides which build configurations the app may run under. It combines the configuration built
 * into the executing assembly with licence checks from the licensing service. BuildType changes
 * only through its setter, which revalidates and raises an event. The valid list changes only when
 * a ValidConfigurationsUpdateDE raised by this instance comes back to the handler registered in
 * the constructor. A five-second timer reruns the same check, so a lost licence drops the app to
 * Release and prunes the list.
 */
using JaltaRel;
using CalneRen.Infrastructure.DomainEvents;
using CalneRen.Infrastructure.Services;
using CalneRen.Models;
using System.Reflection;

namespace CalneRen.DomainModels;

public class PermissionsDM
{
    #region Private Fields

    private Configuration _buildType;
    private readonly List<Configuration> _validConfigurations;
    private System.Timers.Timer _timer;
    private readonly LicensingService _licensingService;
    private readonly IDomainEventService _domainEventService;
    /// <summary>
    /// Invoked after an expired licence forces Release, so the caller can persist the new preferred
    /// configuration.
    /// </summary>
    private Action _updatePreferredConfiguration;

    #endregion

    #region Public Properties

    public Configuration BuildType
    {
        get
        {
            return _buildType;
        }
        set
        {
            Configuration oldBuildType = _buildType;
            _buildType = value;
            CheckCurrentConfiguration();
            _domainEventService.Raise(new PermissionsBuildTypeUpdateDE(this, oldBuildType, BuildType));
        }
    }

    public IReadOnlyList<Configuration> ValidConfigurations => _validConfigurations;
    public Configuration OriginalBuildType { get; }

    #endregion

    #region Constructor

    public PermissionsDM(IDomainEventService domainEventPublisher, LicensingService licensingService, Action updatePreferredConfiguration)
    {
        _licensingService = licensingService;
        _domainEventService = domainEventPublisher;
        _validConfigurations = new();
        _updatePreferredConfiguration = updatePreferredConfiguration;
        // Parses the assembly's AssemblyConfigurationAttribute value into the Configuration enum;
        // later checks treat values at or above this one as allowed without a licence.
        OriginalBuildType = Enum.Parse<Configuration>(Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? string.Empty);
        foreach (var configValue in Enum.GetValues<Configuration>())
        {
            // Enum order carries the rule: a value is listed if the licence grants it or if it is
            // not below the build's own level.
            if (_licensingService.ValidAccessExists((Configuration)configValue) || configValue >= OriginalBuildType)
                _validConfigurations.Add((Configuration)configValue);
        }

        // Seeds the field before going through the setter, so the setter's revalidation and event
        // run for the initial value. The ValidConfigurationsUpdateDE events raised here reach no
        // handler of this instance yet, so the list is filled directly above.
        _buildType = Configuration.Debug;
        BuildType = OriginalBuildType;

        // Replaces the whole list with the event's New snapshot; the Source check keeps events
        // from other PermissionsDM instances from touching this list.
        _domainEventService.Register<ValidConfigurationsUpdateDE>(validConfigurationsUpdateDE =>
        {
            if (validConfigurationsUpdateDE.Source == this)
            {
                _validConfigurations.Clear();
                foreach (var configuration in validConfigurationsUpdateDE.New)
                    _validConfigurations.Add(configuration);
            }
        });

        // This is an active polling loop which queries the timer to check for permissions changes due to an internet
        // connection dropping, or the expiration of a time-based key.
        _timer = new System.Timers.Timer(5000);
        StartTimer();
    }

    #endregion

    #region Public Methods

    public void InsertConfiguration(Configuration configuration)
    {
        // Works on a copy and raises the change instead of editing the list, leaving the handler
        // to apply it. For example, [A, B] plus C raises New [A, B, C] and Old [A, B], while
        // inserting B again raises nothing.
        List<Configuration> newConfigurationList = _validConfigurations.ToList();
        if (!newConfigurationList.Contains(configuration))
        {
            newConfigurationList.Add(configuration);
            _domainEventService.Raise(new ValidConfigurationsUpdateDE(this, newConfigurationList, _validConfigurations.ToList()));
        }
    }

    public void RemoveConfiguration(Configuration configuration)
    {
        List<Configuration> newConfigurationList = _validConfigurations.ToList();
        if (newConfigurationList.Contains(configuration))
        {
            newConfigurationList.Remove(configuration);
            _domainEventService.Raise(new ValidConfigurationsUpdateDE(this, newConfigurationList, _validConfigurations.ToList()));
        }
    }

    public void StartTimer()
    {
        _timer.Elapsed += new System.Timers.ElapsedEventHandler(TimerEvent);
        _timer.AutoReset = true;
        _timer.Enabled = true;
    }

    #endregion

    #region Private Methods

    private void TimerEvent(Object source, System.Timers.ElapsedEventArgs e)
    {
        CheckCurrentConfiguration();
    }

    private void CheckCurrentConfiguration()
    {
        // Revert back to the release configuration if the current configuration is no longer valid
        if (!_licensingService.ValidAccessExists(BuildType) && BuildType < OriginalBuildType)
        {
            // Goes through the setter, so this method runs again for Release before the expiry
            // event is raised and the callback invoked.
            BuildType = Configuration.Release;
            _domainEventService.Raise(new LicenseExpiredUpdateDE(this, "Your current active license expired, you are being set to the release permission level.", string.Empty));

            // Update the user-assigned (persisted) preferred configuration
            _updatePreferredConfiguration.Invoke();
        }

        // Don't allow configurations if there is not an active key
        foreach (var configValue in Enum.GetValues<Configuration>()) 
        {
            // Below the build's own level, unlicensed values are removed and all others inserted;
            // each call raises an event only when the list actually changes.
            if (!_licensingService.ValidAccessExists((Configuration)configValue) && configValue < OriginalBuildType)
                RemoveConfiguration((Configuration)configValue);
            else
                InsertConfiguration((Configuration)configValue);
        }
    }

    #endregion
}
