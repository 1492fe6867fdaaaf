/*
 * Holds the user's theme mode, preferred configuration and warning flag, persisted as JSON in the
 * preferences file. The publisher-taking constructor loads the file, applies defaults and saves it
 * back. The parameterless constructor serves JsonSerializer, which fills properties through their
 * setters while the publisher is null, so deserializing neither raises events nor rewrites the
 * file.
 */
using CalneRen.Infrastructure.DomainEvents;
using CalneRen.Infrastructure.Services;
using CalneRen.Models;
using CalneRen.Resources;
using Microsoft.Win32;
using System.Text.Json;

namespace CalneRen.DomainModels;

public class PreferencesDM
{
    #region Private Fields

    private Mode _currentMode;
    private Configuration _currentConfiguration;
    private bool _hasWarned;
    private readonly IDomainEventPublisher _domainEventPublisher;

    #endregion

    #region Public Properties

    public Mode CurrentMode
    {
        get
        {
            return _currentMode;
        }
        set
        {
            Mode oldAppMode = _currentMode;
            _currentMode = value;
            _domainEventPublisher?.Raise(new AppModeUpdateDE(this, oldAppMode, CurrentMode));
            if (_domainEventPublisher is not null)
            {
                SavePreferences();
            }
        }
    }

    public Configuration CurrentConfiguration
    {
        get
        {
            return _currentConfiguration;
        }
        set
        {
            _currentConfiguration = value;
            if (_domainEventPublisher is not null)
            {
                SavePreferences();
            }
        }
    }

    public bool HasWarned
    {
        get
        {
            return _hasWarned;
        }
        set
        {
            _hasWarned = value;
            if (_domainEventPublisher is not null)
            {
                SavePreferences();
            }
        }
    }

    #endregion

    #region Constructor

    public PreferencesDM(IDomainEventPublisher domainEventPublisher)
    {
        PreferencesDM? loadedPreferences = null;
        _domainEventPublisher = domainEventPublisher;
        if (File.Exists(FileHandler.PreferenceFile))
        {
            // Deserializing creates a throwaway PreferencesDM through the parameterless
            // constructor; only its three property values are copied out below.
            loadedPreferences = JsonSerializer.Deserialize<PreferencesDM>(File.ReadAllText(FileHandler.PreferenceFile));
        }
        // Each assignment goes through a setter that saves the file, so a missing file ends up
        // written with the defaults Device, Release and false.
        CurrentMode = loadedPreferences?.CurrentMode ?? Mode.Device;
        CurrentConfiguration = loadedPreferences?.CurrentConfiguration ?? Configuration.Release;
        HasWarned = loadedPreferences?.HasWarned ?? false;
        SavePreferences();
    }

    public PreferencesDM()
    {

    }

    #endregion

    #region Public Methods

    public bool IsDarkMode()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
        // Dark always wins. In Device mode the Windows per-user AppsUseLightTheme registry value
        // decides, and a missing key or value counts as light.
        return CurrentMode == Mode.Dark || (CurrentMode == Mode.Device && (int?)key?.GetValue("AppsUseLightTheme") == 0);
    }

    /// <summary>
    /// Saves all user preferences in preferences Json file.
    /// </summary>
    public void SavePreferences()
    {
        // Serializes only the public properties, so the publisher field and IsDarkMode stay out of
        // the file.
        var preferenceJson = JsonSerializer.Serialize(this);
        if (!Directory.Exists(FileHandler.PreferenceFolder))
        {
            Directory.CreateDirectory(FileHandler.PreferenceFolder);
        }
        File.WriteAllText(FileHandler.PreferenceFile, preferenceJson);
    }

    #endregion
}
