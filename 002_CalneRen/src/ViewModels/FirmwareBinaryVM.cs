/*
 * Presents one firmware binary definition as text for binding, using the same formatting as the
 * bootloader wrapper. GetModel returns the wrapped definition.
 */
using ExtensionsLibrary;
using CalneRen.Definitions.BinariesManifest;
using CalneRen.Infrastructure;
using CalneRen.Infrastructure.BaseVMs;
using ProtocolsLibrary.MIDALOR;
using System;

namespace CalneRen.ViewModels
{
	public class FirmwareBinaryVM : BaseVM
	{
		private readonly FirmwareBinaryDefinition _model;

		public string Version => $"{_model.Version.Item1}.{_model.Version.Item2}";
		public string HardwareID => _model.HardwareID.GetDescription();
		public string ModelID => _model.ModelID.GetDescription();
		/// <summary>
		/// Only this property pads the minor part to two digits, e.g. (2, 7) shows "2.7" in Version
		/// but ends in "2.07" here.
		/// </summary>
		public string DisplayName => $"{_model.ModelID.GetDescription()} {_model.Version.Item1}.{_model.Version.Item2.ToString().PadLeft(2, '0')}";

		public FirmwareBinaryVM(FirmwareBinaryDefinition firmwareBinary)
		{
			this._model = firmwareBinary;
		}

		public FirmwareBinaryDefinition GetModel()
		{
			return _model;
		}
	}
}
