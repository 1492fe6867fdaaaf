/*
 * Implements a license token signed with RSA. The level, the expiry ticks and the ASCII device id
 * string are hashed with SHA-256 and signed with PKCS#1 using the private key. IsValid verifies
 * that signature with the public key, then checks the local device id and the expiry. The exported
 * form is Base64 of the 256-byte signature followed by those data bytes. A request token carries a
 * zeroed signature, so the issuer can read the device id from it before calling
 * GenerateAccessToken.
 */
using System.Security.Cryptography;
using System.Text;
using DeviceId;
using System.Linq;
using System.Xml.Serialization;
using System.IO;

namespace JaltaRel;

public class AccessToken : AccessKey
{
    private string _deviceId;
    /// <summary>
    /// Signature over the SHA-256 hash. The parsing offsets assume it is 256 bytes long, the length
    /// a 2048-bit RSA key produces.
    /// </summary>
    private byte[] _encryptedHash;
    private DateTime _expirationDate;
    private AccessLevel _accessLevel;
    
    public static AccessToken GenerateAccessToken(DateTime expirationDate, AccessLevel accessLevel, string deviceId)
    {
        AccessToken accessToken = new AccessToken(deviceId, expirationDate, accessLevel);
        return accessToken;
    }

    public static AccessToken FromFileContents(string fileLocation)
    {
        // Layout: bytes 0-255 are the signature, byte 256 the level, bytes 257-264 the expiry
        // ticks, and the rest the device id.
        ReadOnlySpan<byte> accessInfo = Convert.FromBase64String(File.ReadAllText(fileLocation));
        AccessToken accessToken = new AccessToken(DateTime.FromBinary(BitConverter.ToInt64(accessInfo.Slice(257, 8).ToArray(), 0)),
            (AccessLevel)accessInfo[256], Encoding.ASCII.GetString(accessInfo.Slice(265).ToArray()), accessInfo.Slice(0, 256).ToArray())
        {
            SourceFile = fileLocation
        };
        return accessToken;
    }

    public static AccessToken GenerateRequestToken()
    {
        AccessToken accessToken = new AccessToken();
        return accessToken;
    }


    public AccessToken()
    {
        _deviceId = GenerateDeviceId();
        // The zero bytes keep the 256-byte prefix in place, so the export parses with the same
        // offsets.
        _encryptedHash = new byte[256];
        _expirationDate = DateTime.UtcNow;
        _accessLevel = AccessLevel.Debug;
        SourceFile = string.Empty;
    }
    public AccessToken(string fileLocation)
    {
        ReadOnlySpan<byte> accessInfo = Convert.FromBase64String(File.ReadAllText(fileLocation));
        _expirationDate = DateTime.FromBinary(BitConverter.ToInt64(accessInfo.Slice(257, 8).ToArray(), 0));
        _accessLevel = (AccessLevel)accessInfo[256];
        _deviceId = Encoding.ASCII.GetString(accessInfo.Slice(265).ToArray());
        _encryptedHash = accessInfo.Slice(0, 256).ToArray();
        SourceFile = fileLocation;
    }
    
    private AccessToken(string deviceId, DateTime expirationDate, AccessLevel accessLevel)
    {
        _deviceId = deviceId;
        _expirationDate = expirationDate;
        _accessLevel = accessLevel;
        byte[] assembledData = AssembleData();
        byte[] hashedData = GenerateHash(assembledData);
        // Signing needs KeyHandler.PrivateKey to deserialize to RSA parameters that include the
        // private components.
        RSA rsa = GenerateRSA(KeyHandler.PrivateKey);
        _encryptedHash = GenerateEncryptedSignature(rsa, hashedData);
        SourceFile = string.Empty;
    }
    
    private AccessToken(DateTime expirationDate, AccessLevel accessLevel, string deviceID, byte[] hash)
    {
        _deviceId = deviceID;
        _encryptedHash = hash;
        _expirationDate = expirationDate;
        _accessLevel = accessLevel;
        SourceFile = string.Empty;
    }

    public override bool IsValid()
    {
        byte[] assembledData = AssembleData();
        RSA rsa = GenerateRSA(KeyHandler.PublicKey);
        byte[] hashedData = GenerateHash(assembledData);
        // Signature, device id and expiry must all pass. The id comparison is an ordinal,
        // case-sensitive string equality.
        if (VerifyEncryptedSignature(rsa, hashedData) && GenerateDeviceId().Equals(_deviceId) && DateTime.UtcNow < _expirationDate)
        {
            return true;
        }

        return false;
    }

    public string ExportToString()
    {
        string result = Convert.ToBase64String(_encryptedHash.Concat(AssembleData()).ToArray());
        return result;
    }

    public override bool HasAccessLevel(AccessLevel accessLevel)
    {
        if (accessLevel == _accessLevel)
        {
            return true;
        }

        return false;
    }

    public override bool HasExpired()
    {
        return DateTime.UtcNow > _expirationDate;
    }
    
    public string GetDeviceId()
    {
        return _deviceId;
    }
    public AccessLevel GetAccessLevel()
    {
        return _accessLevel;
    }
    
    
    private byte[] AssembleData()
    {
        // One level byte, then the eight expiry tick bytes in machine byte order, then the device
        // id. Changing this order makes every issued signature fail verification.
        return new byte[] { (byte)_accessLevel }.Concat(BitConverter.GetBytes(_expirationDate.Ticks)).Concat(Encoding.ASCII.GetBytes(_deviceId)).ToArray();
    }

    private byte[] GenerateHash(byte[] data)
    {
        return SHA256.Create().ComputeHash(data);
    }

    private RSA GenerateRSA(string parameters)
    {
        StringReader sr = new StringReader(parameters);
        XmlSerializer xs = new XmlSerializer(typeof(RSAParameters));
        // The XML must be an RSAParameters document in the form that KeyHandler holds.
        RSAParameters? parameterAsObject = (RSAParameters?)xs.Deserialize(sr);
        RSA rsa = RSA.Create();
        rsa.ImportParameters(parameterAsObject.GetValueOrDefault());
        return rsa;
    }

    private byte[] GenerateEncryptedSignature(RSA rsa, byte[] hash)
    {
        RSAPKCS1SignatureFormatter rsaFormatter = new RSAPKCS1SignatureFormatter(rsa);
        rsaFormatter.SetHashAlgorithm("SHA256");
        return rsaFormatter.CreateSignature(hash);
    }

    private bool VerifyEncryptedSignature(RSA rsa, byte[] hash)
    {
        RSAPKCS1SignatureDeformatter rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsa);
        rsaDeformatter.SetHashAlgorithm("SHA256");
        // The hash is checked against the stored _encryptedHash field.
        return rsaDeformatter.VerifySignature(hash, _encryptedHash);
    }
    
    private string GenerateDeviceId()
    {
        return new DeviceIdBuilder()
            .OnWindows(windows => windows
                .AddWindowsDeviceId()).ToString();
    }
}
