/*
 * Builds the object graph by hand at startup. The file service, domain event service and licensing
 * service are each created once and passed to both the domain model and the main view model, so
 * both layers share one instance of each. The main window is then shown with that view model as
 * its data context.
 */
using CalneRen.Infrastructure.Services;
using CalneRen.Infrastructure.Services.MultiLayer;
using CalneRen.Infrastructure.Services.VMLayer;
using CalneRen.ViewModels;
using ProtocolsLibrary.MIDALOR.Implementation;
using System.Windows;

namespace CalneRen
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			// This single instance goes to the domain model and to the view model below, so the
			// user guide path and other file state are the same in both layers.
			FileService multilayerFileService = new();
			MIDALORLibrary midalorLibrary = new();
			IDomainEventService domainEventService = new DomainEventService();
			JaltaRel.LicensingService licensingService = new();

			CalneRenVM viewModel = new CalneRenVM(
				new DomainModels.CalneRenDM(multilayerFileService, midalorLibrary, domainEventService, licensingService),
				new ViewService(),
				multilayerFileService,
				domainEventService,
				licensingService);

			Window window = new CalneRenPage
			{
				DataContext = viewModel
			};
			this.MainWindow = window;

			this.MainWindow.Show();
		}
	}
}
