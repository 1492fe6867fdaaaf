/*
 * Handles the exchange of licensing codes. On construction it generates a request code and exposes
 * it as text, along with its device id and password as Base64. On import it checks that the input
 * is an 8-character Base32 string, asks the licensing service to decode it, and adds the resulting
 * access level to the permissions model as a configuration.
 */
using JaltaRel;
using CalneRen.DomainModels;
using CalneRen.Infrastructure;
using CalneRen.Infrastructure.BaseVMs;
using System;
using System.Windows;

namespace CalneRen.ViewModels
{
	public class AccessCodePageVM : BaseVM
	{
		private string _inputCode;
		private string _base64Id;
		private string _base64Password;

		private readonly LicensingService _licensingService;
		private readonly PermissionsDM _permissionsDM;

		public string RequestCode { get; }
		public string InputCode
		{
			get => _inputCode;
			set
			{
				// Upper-casing on entry keeps the stored code in the form the Base32 check and the
				// import use; a null value would throw here.
				_inputCode = value.ToUpper();
				OnPropertyChanged(nameof(InputCode));
			}
		}
		public string Base64Id
		{
			get => _base64Id;
			set
			{
				_base64Id = value;
				OnPropertyChanged(nameof(Base64Id));
			}
		}
		public string Base64Password
		{
			get => _base64Password;
			set
			{
				_base64Password = value;
				OnPropertyChanged(nameof(Base64Password));
			}
		}

		public RelayCommand ImportAccessCodeCommand { get; }
		public RelayCommand CopyRequestCodeCommand { get; }

		public AccessCodePageVM(LicensingService licensingService, PermissionsDM permissionsDM)
		{
			_licensingService = licensingService;
			_inputCode = string.Empty;
			_permissionsDM = permissionsDM;

			AccessCode accessCode = AccessCode.GenerateRequestCode();
			_base64Id = Convert.ToBase64String(accessCode.GetDeviceId());
			// The password is first turned into its raw bytes with BitConverter, which follows the
			// machine's byte order, and then Base64-encoded.
			_base64Password = Convert.ToBase64String(BitConverter.GetBytes(accessCode.GetPassword()));
			this.RequestCode = accessCode.ExportToString();

			this.ImportAccessCodeCommand = new RelayCommand(
				_ => ImportAccessCode());
			this.CopyRequestCodeCommand = new RelayCommand(
				_ => CopyRequestCode());
		}

		private void ImportAccessCode()
		{
			// Input that is not exactly 8 characters or not valid Base32 is dropped silently. Only
			// a code that passes this check but fails IsValid shows the "Invalid Access Code"
			// message.
			if (_inputCode.Length != 8 || !Base32.IsValidBase32(_inputCode.ToUpper()))
				return;

			AccessCode accessCode = _licensingService.ImportAccessCode(_inputCode.ToUpper());
			if (!accessCode.IsValid())
			{
				MessageBox.Show("Invalid Access Code");
				return;
			}

			_permissionsDM.InsertConfiguration((Models.Configuration)accessCode.GetAccessLevel());
			MessageBox.Show("Successfully Imported Access Code");
		}

		private void CopyRequestCode()
		{
			// The request code itself, not the Base64 id or password, is what goes to the
			// clipboard.
			Clipboard.SetText(this.RequestCode);
			MessageBox.Show("Text copied to clipboard");
		}
	}
}
