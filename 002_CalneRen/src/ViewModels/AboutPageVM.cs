/*
 * Supplies the About window with the model's four-part version, the build type's description, and
 * two commands. One opens the user guide file through the view service; the other asks the window
 * to close by setting BaseVM's close signal.
 */
using ExtensionsLibrary;
using CalneRen.DomainModels;
using CalneRen.Infrastructure;
using CalneRen.Infrastructure.BaseVMs;
using CalneRen.Infrastructure.Services.MultiLayer;
using CalneRen.Infrastructure.Services.VMLayer;
using CalneRen.Models;
using System;
using System.Windows;
using System.Windows.Input;

namespace CalneRen.ViewModels
{
	public class AboutPageVM : BaseVM
	{
		private readonly FileService _fileService;
		private readonly ViewService _viewService;

		public ICommand OpenUserGuideCommand { get; }
		public RelayCommand CloseWindowCommand { get; }

		public string Version { get; }
		public string Build { get; }


		public AboutPageVM(CalneRenDM model, ViewService viewService, FileService fileService)
		{
			_viewService = viewService;
			_fileService = fileService;
			this.Version = $"{model.Version.Item1}.{model.Version.Item2}.{model.Version.Item3}.{model.Version.Item4}";
			this.Build = model.PermissionsDM.BuildType.GetDescription();

			this.OpenUserGuideCommand = new RelayCommand(
				_ => OpenUserGuide());
			this.CloseWindowCommand = new RelayCommand(
				_ => CloseWindow());
		}


		public void OpenUserGuide()
		{
			_viewService.LaunchExternalLink(_fileService.UserGuideFilePath);
		}

		private void CloseWindow()
		{
			// The view model holds no window reference, so closing is requested only through this
			// flag.
			this.SignalClose = true;
		}
	}
}
