/*
 * Formats a bootloader definition's two-part version and its hardware and model ids as text.
 * GetModel returns the same definition instance that was passed in.
 */
using ExtensionsLibrary;
using CalneRen.Definitions.BinariesManifest;
using CalneRen.Infrastructure.BaseVMs;
using ProtocolsLibrary.MIDALOR;

namespace CalneRen.ViewModels
{
    /// <summary>
    /// Bootloader binary view model - wraps a bootloader binary definition for UI binding.
    /// </summary>
    public class BootloaderBinaryVM : BaseVM
	{
		private readonly BootloaderBinaryDefinition _model;

		public string Version => $"{_model.Version.Item1}.{_model.Version.Item2}";
		public string HardwareID => _model.HardwareID.GetDescription();
		public string ModelID => _model.ModelID.GetDescription();
		/// <summary>
		/// The minor part is padded to two digits here but not in Version, e.g. version (3, 5)
		/// reads "3.5" in Version and ends in "3.05" here.
		/// </summary>
		public string DisplayName => $"{_model.ModelID.GetDescription()} {_model.Version.Item1}.{_model.Version.Item2.ToString().PadLeft(2, '0')}";

		public BootloaderBinaryVM(BootloaderBinaryDefinition bootloaderBinary)
		{
			this._model = bootloaderBinary;
		}

		public BootloaderBinaryDefinition GetModel()
		{
			return this._model;
		}
	}
}
