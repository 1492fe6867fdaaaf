/*
 * Exercises the permission level a Release build with no licence may use, the preferences file
 * that stores mode, configuration and the warning flag, access-code import and request codes, and
 * the domain event service that carries licence-expiry and mode-change notices. The model is
 * assembled from real services, so preferences and licence files are written under the per-run
 * data folder. Tests that depend on the file's starting state delete it first.
 */
using CalneRen.DomainModels;
using CalneRen.Infrastructure.DomainEvents;
using CalneRen.Infrastructure.Interfaces;
using CalneRen.Infrastructure.Services;
using CalneRen.Infrastructure.Services.MultiLayer;
using CalneRen.Models;
using JaltaRel;
using ProtocolsLibrary.MIDALOR.Implementation;

namespace CalneRen.Tests
{
    /// <summary>
    /// The rules behind the Permissions, Access code and Preferences windows and the CLI's gate, in
    /// a Release build with no licence.
    /// </summary>
    public class PermissionsAndPreferencesTests
    {
        /// <summary>
        /// Every saved level starts as Release, including Factory with the warning already shown,
        /// since no licence backs any higher level.
        /// </summary>
        [Theory]
        [InlineData(Configuration.Factory, true, Configuration.Release)]
        [InlineData(Configuration.Internal, false, Configuration.Release)]
        [InlineData(Configuration.Release, false, Configuration.Release)]
        public void Startup_configuration_falls_back_without_a_licence(Configuration saved, bool hasWarned, Configuration expected)
        {
            var model = TestEnvironment.NewModel();
            model.PreferencesDM.CurrentConfiguration = saved;
            model.PreferencesDM.HasWarned = hasWarned;

            Assert.Equal(Configuration.Release, model.PermissionsDM.OriginalBuildType);
            Assert.Equal(expected, model.GetStartupConfiguration());
        }

        [Fact]
        public void Without_a_licence_only_the_builds_own_level_is_valid_and_a_lower_one_falls_back_to_Release()
        {
            var events = new DomainEventService();
            var expiries = new List<LicenseExpiredUpdateDE>();
            events.Register<LicenseExpiredUpdateDE>(expiries.Add);
            // Built by hand rather than through NewModel, so the expiry events land on a service
            // the test holds.
            var model = new CalneRenDM(new FileService(), new MIDALORLibrary(), events, new LicensingService());

            // With no licence, the valid list holds the build's own level and nothing else.
            Assert.Equal([Configuration.Release], model.PermissionsDM.ValidConfigurations);

            model.PreferencesDM.HasWarned = true;
            // Assigning Factory, which the licence state does not allow, makes the setter put
            // BuildType back to Release, raise exactly one expiry event and clear HasWarned. The
            // flag was set just before so that its reset can be seen.
            model.PermissionsDM.BuildType = Configuration.Factory;

            Assert.Equal(Configuration.Release, model.PermissionsDM.BuildType);
            Assert.Equal("Your current active license expired, you are being set to the release permission level.", Assert.Single(expiries).Message);
            Assert.False(model.PreferencesDM.HasWarned);
        }

        [Fact]
        public void Preferences_are_written_on_every_change_and_read_back()
        {
            TestEnvironment.DeletePreferences();
            var preferences = new PreferencesDM(new DomainEventService());
            // The constructor writes the file straight away, and the enums are stored as their
            // numeric values.
            Assert.Equal("{\"CurrentMode\":0,\"CurrentConfiguration\":3,\"HasWarned\":false}", File.ReadAllText(TestEnvironment.PreferencesFile));

            preferences.CurrentMode = Mode.Dark;
            Assert.Contains("\"CurrentMode\":2", File.ReadAllText(TestEnvironment.PreferencesFile));
            preferences.CurrentConfiguration = Configuration.Factory;
            Assert.Contains("\"CurrentConfiguration\":1", File.ReadAllText(TestEnvironment.PreferencesFile));
            // HasWarned is not checked in the file text; the reload below shows it was written as
            // well.
            preferences.HasWarned = true;

            // A second instance reads the same file, so matching values prove that each of the
            // three setters persisted its change.
            var reloaded = new PreferencesDM(new DomainEventService());
            Assert.Equal((Mode.Dark, Configuration.Factory, true), (reloaded.CurrentMode, reloaded.CurrentConfiguration, reloaded.HasWarned));
            // Deleted again so that later tests start from defaults.
            TestEnvironment.DeletePreferences();
        }

        [Fact]
        public void An_access_code_not_valid_for_this_machine_is_saved_then_cleared()
        {
            var licensing = new LicensingService();
            // Factory, expiring in the far future, with a password that is not this machine's.
            string code = Base32.Base32FromBytes([0b001_11111, 0xFF, 0xFF, 0x00, 0x00]);

            // Importing saves the code text to a new .lic file even though the code does not
            // validate for this machine.
            AccessCode imported = licensing.ImportAccessCode(code);

            Assert.EndsWith(".lic", imported.SourceFile);
            Assert.Equal(code, File.ReadAllText(imported.SourceFile));
            Assert.False(imported.HasExpired());
            // Not expired yet still invalid, because validity also depends on the machine, so no
            // Factory access results.
            Assert.False(imported.IsValid());
            Assert.False(licensing.ValidAccessExists(AccessLevel.Factory));

            // Clearing removes both the backing file and the in-memory entry.
            licensing.ClearInvalidAccessKeys();

            Assert.False(File.Exists(imported.SourceFile));
            Assert.Empty(licensing.AccessKeys);
        }

        [Fact]
        public void A_request_code_carries_its_level_and_device_in_8_Base32_characters()
        {
            // A generated request code is expected to carry the Debug level and this device's id.
            AccessCode request = AccessCode.GenerateRequestCode();

            string exported = request.ExportToString();
            AccessCode read = AccessCode.FromRequestCode(exported);

            // Eight Base32 characters hold 40 bits, the whole request.
            Assert.Equal(8, exported.Length);
            Assert.True(Base32.IsValidBase32(exported));
            Assert.Equal(AccessLevel.Debug, read.GetAccessLevel());
            Assert.Equal(request.GetDeviceId(), read.GetDeviceId());
        }

        [Fact]
        public void A_domain_event_reaches_the_handlers_of_its_own_type_until_they_unsubscribe()
        {
            var events = new DomainEventService();
            var received = new List<IDomainEvent>();
            IDisposable? selfRemoving = null;
            // This handler disposes its own subscription while the event is being raised; the
            // second handler must still run on that same raise, which the single received entry
            // confirms.
            selfRemoving = events.Register<AppModeUpdateDE>(_ => selfRemoving!.Dispose());
            IDisposable subscription = events.Register<AppModeUpdateDE>(received.Add);
            var modeUpdate = new AppModeUpdateDE(new PreferencesDM(), Mode.Dark, Mode.Light);

            events.Raise(modeUpdate);
            // An event of another type reaches neither handler, so its null source and empty
            // strings are never read.
            events.Raise(new LicenseExpiredUpdateDE(null!, string.Empty, string.Empty));
            subscription.Dispose();
            // With both subscriptions gone, this third raise adds nothing to received.
            events.Raise(modeUpdate);

            Assert.Equal([modeUpdate], received);
        }
    }
}
