namespace ProtocolsLibrary.MIDALOR.Implementation
{
    public class MIDALORLibrary
    {
        public MIDALOROperations Operations { get; }

        /// <summary>
        /// Each library instance owns one MIDALOROperations instance, built at construction.
        /// </summary>
        public MIDALORLibrary()
        {
            Operations = new MIDALOROperations();
        }
    }
}
