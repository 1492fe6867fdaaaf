/*
 * Exposes the app mode held in PreferencesDM to a preferences page, offering every value of the
 * Mode enum as a choice. Reads and writes of CurrentMode go straight to the domain model. An
 * AppModeUpdateDE from that same model instance raises a property-changed notification, so the
 * page shows mode changes made elsewhere.
 */
using JaltaRel;
using CalneRen.DomainModels;
using CalneRen.Infrastructure;
using CalneRen.Infrastructure.BaseVMs;
using CalneRen.Infrastructure.DomainEvents;
using CalneRen.Infrastructure.Services;
using CalneRen.Models;
using System;
using System.Collections.ObjectModel;

namespace CalneRen.ViewModels;
public class PreferencesPageVM : BaseVM
{
    public ObservableCollection<Mode> Modes { get; }
    public Mode CurrentMode
    {
        get => _preferencesDM.CurrentMode;
        set => _preferencesDM.CurrentMode = value;
    }

    public RelayCommand CloseWindowCommand { get; }

    private readonly LicensingService _licensingService;
    private readonly IDomainEventService _domainEventService;
    private PreferencesDM _preferencesDM { get; set; }


    public PreferencesPageVM(PreferencesDM preferencesDM, IDomainEventService domainEventService, LicensingService licensingService)
    {
        _preferencesDM = preferencesDM;
        _licensingService = licensingService;
        _domainEventService = domainEventService;

        // The list is built once from every defined Mode value and never filtered or changed
        // afterwards.
        Modes = new ObservableCollection<Mode>(Enum.GetValues<Mode>());
        CloseWindowCommand = new RelayCommand(_ => { CloseWindow(); });
        _domainEventService.Register((AppModeUpdateDE appModeUpdateDE) =>
        {
            if (appModeUpdateDE.Source == _preferencesDM)
            {
                OnPropertyChanged(nameof(CurrentMode));
            }
        });
    }

    /// <summary>
    /// Setting SignalClose is the only action taken here; the actual closing is left to whatever
    /// observes that property.
    /// </summary>
    private void CloseWindow()
    {
        SignalClose = true;
    }
}
