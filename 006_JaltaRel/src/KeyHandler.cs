/*
 * Holds RSA keys for AccessToken as XML-serialized RSAParameters. The public key contains only the
 * exponent and modulus and is used to verify tokens.
 */
namespace JaltaRel;

internal static class KeyHandler
{
    internal static string PublicKey =
        "<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<RSAParameters xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <Exponent>AQAB</Exponent>\r\n  <Modulus>vTjhSqvvK86/VsRgU69G/fFAHq40ELB6MsXfaTzW25El6BQFesWa/wDpb9UkghAoINrQ4wuvhLSAtbOq+LOJyqDlW9sgZxGtdtla3YMX8jPmliX6WB62OrhCENSOKvFavmVe4wQ9nJx40B/HWQUrtl6QZB1y51b3/6X+KEw/fGMidfUyNkEdk2k1N/ygfNiFpcrDakdfjIcJtxGb9NoGUY22suaV4zaHWHe5FHyWIdzVv1n2CWVbFhcBLgoKvcN09gVEpycmZ1U96n89nXYDFYOwUWsClzY4ugRoYypIO8YE91N9IyI17qkCKN+hUynE8dlcOw24vlUOWa96UlN1VQ==</Modulus>\r\n</RSAParameters>";

    /// <summary>
    /// Read only by the AccessToken constructor that signs a new token.
    /// </summary>
    internal static string PrivateKey =
        "<RSA_PRIVATE_KEY_XML_PLACEHOLDER>";

}
