/*
 * Event payloads passed through the domain event service; each records the model instance that
 * raised it plus the changed values, and handlers are matched by these exact class types.
 */
using CalneRen.DomainModels;
using CalneRen.Infrastructure.Interfaces;
using CalneRen.Models;
using System.Collections.Generic;

namespace CalneRen.Infrastructure.DomainEvents;

/// <summary>
/// Raised by the CurrentMode setter of PreferencesDM whenever that instance has a publisher.
/// </summary>
public class AppModeUpdateDE : IDomainEvent<PreferencesDM>
{
    public PreferencesDM Source { get; }
    public Mode New { get; }
    public Mode Old { get; }

    public AppModeUpdateDE(PreferencesDM preferencesDM, Mode newAppMode, Mode oldAppMode)
    {
        Source = preferencesDM;
        New = newAppMode;
        Old = oldAppMode;
    }
}

/// <summary>
/// Raised by PermissionsDM when the current configuration loses its licence and falls back to
/// Release; the shown caller supplies the message and leaves the header empty.
/// </summary>
public class LicenseExpiredUpdateDE : IDomainEvent<PermissionsDM>
{
    public PermissionsDM Source { get; }
    public string Message { get; }
    public string Header { get; }

    public LicenseExpiredUpdateDE(PermissionsDM permissionsDM, string message, string header)
    {
        Source = permissionsDM;
        Message = message;
        Header = header;
    }
}

public class PermissionsBuildTypeUpdateDE : IDomainEvent<PermissionsDM>
{
    public PermissionsDM Source { get; }
    public Configuration New { get; }
    public Configuration Old { get; }

    public PermissionsBuildTypeUpdateDE(PermissionsDM permissionsDM, Configuration newBuildType, Configuration oldBuildType)
    {
        Source = permissionsDM;
        New = newBuildType;
        Old = oldBuildType;
    }
}

public class PreferredConfigurationUpdateDE : IDomainEvent<PermissionsDM>
{
    public PermissionsDM Source { get; }
    public Configuration New { get; }
    public Configuration Old { get; }

    public PreferredConfigurationUpdateDE(PermissionsDM permissionsDM, Configuration newConfiguration, Configuration oldConfiguration)
    {
        Source = permissionsDM;
        New = newConfiguration;
        Old = oldConfiguration;
    }
}

/// <summary>
/// PermissionsDM raises this with list copies rather than its live list, and its own handler
/// replaces its list with New. New must therefore hold the full resulting set, not just the change.
/// </summary>
public class ValidConfigurationsUpdateDE : IDomainEvent<PermissionsDM>
{
    public PermissionsDM Source { get; }
    public IEnumerable<Configuration> New { get; }
    public IEnumerable<Configuration> Old { get; }

    public ValidConfigurationsUpdateDE(PermissionsDM permissionsDM, IEnumerable<Configuration> newConfigurationList, IEnumerable<Configuration> oldConfigurationList)
    {
        Source = permissionsDM;
        New = newConfigurationList;
        Old = oldConfigurationList;
    }
}
