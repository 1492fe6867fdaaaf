/*
 * Implements a short license code that is bound to a machine by two bytes of the SHA-256 hash of
 * its Windows device id. A client creates a request code with the parameterless constructor and
 * exports it. The issuer reads that string with FromRequestCode and passes the recovered device
 * bytes to GenerateAccessCode, whose password is a CRC-16 over the level, the expiry hours and
 * those bytes. The client stores the exported result and loads it through the file constructor,
 * and IsValid rebuilds the CRC from the local machine's own hash. Every exported string is the
 * five-byte AssembleData layout in Base32.
 */
using System.Text;
using DeviceId;

namespace JaltaRel;

public class AccessCode : AccessKey
{
    /// <summary>
    /// Two device bytes. They are zeroed for codes read back from a string or file, because in that
    /// case the last two bytes hold the password instead.
    /// </summary>
    private byte[] _deviceId;
    private ushort _password;
    private DateTime _expirationDate;
    private AccessLevel _accessLevel;
    
    public static AccessCode GenerateAccessCode(DateTime expirationDate, AccessLevel accessLevel, byte[] deviceId)
    {
        AccessCode accessCode = new AccessCode(deviceId, expirationDate, accessLevel);
        return accessCode;
    }

    public static AccessCode FromRequestCode(string requestCode)
    {
        int feature;
        DateTime expirationDate;
        byte[] deviceId;
        SeparateData(Base32.BytesFromBase32(requestCode), out feature, out expirationDate, out deviceId);
        // In a request code the last two bytes are the requester's hashed device bytes, so they go
        // into _deviceId and the password stays 0 until GenerateAccessCode computes one.
        AccessCode accessCode = new AccessCode(expirationDate, (AccessLevel)feature, deviceId, 0);
        return accessCode;
    }

    public static AccessCode OriginalRequestCode(string requestCode)
    {
        int feature;
        DateTime expirationDate;
        byte[] deviceId;
        SeparateData(Base32.BytesFromBase32(requestCode), out feature, out expirationDate, out deviceId);
        // Reads a code in its stored form: the last two bytes are the password, and the device
        // bytes are zeroed because IsValid takes them from the local machine.
        AccessCode accessCode = new AccessCode(expirationDate, (AccessLevel)feature, new byte[2], BitConverter.ToUInt16(deviceId));
        return accessCode;
    }
    
    public static AccessCode FromFileContents(string fileName)
    {
        int feature;
        DateTime expirationDate;
        byte[] deviceId;
        SeparateData(Base32.BytesFromBase32(File.ReadAllText(fileName)), out feature, out expirationDate, out deviceId);
        // Parses the same way as OriginalRequestCode and also records the path, so
        // ClearInvalidAccessKeys can delete the file later.
        AccessCode accessCode = new AccessCode(expirationDate, (AccessLevel)feature, new byte[2], BitConverter.ToUInt16(deviceId))
        {
            SourceFile = fileName
        };
        return accessCode;
    }

    public static AccessCode GenerateRequestCode()
    {
        return new AccessCode();
    }

    public AccessCode()
    {
        string deviceId = GenerateDeviceId();
        byte[] hashedId = GenerateHash(Encoding.ASCII.GetBytes(deviceId));
        // Only the first two hash bytes are kept. The same two bytes also become the password, so
        // ExportToString, which writes the password, emits the device bytes in a request code.
        _deviceId = hashedId.AsSpan().Slice(0, 2).ToArray();
        _password = BitConverter.ToUInt16(hashedId.AsSpan().Slice(0, 2).ToArray());
        // Expiry and level are placeholders in a request. SeparateData still decodes them, but
        // GenerateAccessCode takes its own values.
        _expirationDate = DateTime.UtcNow;
        _accessLevel = AccessLevel.Debug;
        SourceFile = string.Empty;
    }
    
    public AccessCode(string fileName)
    {
        int feature;
        DateTime expirationDate;
        byte[] deviceId;
        SeparateData(Base32.BytesFromBase32(File.ReadAllText(fileName)), out feature, out expirationDate, out deviceId);
        _expirationDate = expirationDate;
        _accessLevel = (AccessLevel)feature;
        _deviceId = new byte[2];
        _password = BitConverter.ToUInt16(deviceId);
        SourceFile = fileName;
    }

    private AccessCode(byte[] deviceId, DateTime expirationDate, AccessLevel accessLevel)
    {
        // The expiry is cut down to whole hours since the epoch. For example, 1 day 3 h 40 min
        // after the epoch gives 27, so the stored date equals what the exported code decodes to.
        int hours = GetHoursFromUnixEpoch(expirationDate);
        _accessLevel = accessLevel;
        _expirationDate = DateTime.UnixEpoch.AddHours(hours);
        _deviceId = deviceId;
        byte[] data = AssembleData(_accessLevel, hours, deviceId);
        // The CRC covers the level, the hours and the device bytes, and IsValid must rebuild
        // exactly these five bytes to match it.
        _password = CRCLibrary.CRCOperations.ComputeCRC16(data);
        SourceFile = string.Empty;
    }
    
    private AccessCode(DateTime expirationDate, AccessLevel accessLevel, byte[] deviceID, ushort hash)
    {
        _deviceId = deviceID;
        _password = hash;
        _expirationDate = expirationDate;
        _accessLevel = accessLevel;
        SourceFile = string.Empty;
    }

    public override bool IsValid()
    {
        int hours = GetHoursFromUnixEpoch(_expirationDate);
        string deviceID = GenerateDeviceId();
        byte[] hashedDeviceID = GenerateHash(Encoding.ASCII.GetBytes(deviceID));
        // AssembleData reads only the first two bytes of the 32-byte hash, which matches the slice
        // taken when the request was made.
        byte[] crcString = AssembleData(_accessLevel, hours, hashedDeviceID);
        ushort crcHash = CRCLibrary.CRCOperations.ComputeCRC16(crcString);
        // Both a matching CRC and an unexpired date are required.
        if (_password == crcHash && !HasExpired())
        {
            return true;
        }

        return false;
    }

    public string ExportToString()
    {
        byte[] passwordAsBytes = BitConverter.GetBytes(_password);
        // Five bytes give 40 bits, which is exactly eight Base32 characters with no padding.
        string result = Base32.Base32FromBytes(AssembleData(_accessLevel, GetHoursFromUnixEpoch(_expirationDate), passwordAsBytes));
        return result;
    }

    public override bool HasAccessLevel(AccessLevel accessLevel)
    {
        // Only an exact match counts; holding one level grants no other level.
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


    public byte[] GetDeviceId()
    {
        return _deviceId;
    }

    public ushort GetPassword()
    {
        return _password;
    }

    public AccessLevel GetAccessLevel()
    {
        return _accessLevel;
    }

    public DateTime GetExpirationDate()
    {
        return _expirationDate;
    }

    /// <summary>
    ///     Assembles data into five bytes in a very specific format.
    ///     Three Bits: Access Level
    ///     Twenty-one Bits: Hours from Unix Epoch
    ///     Sixteen Bits: first two bytes of the password
    /// </summary>
    private byte[] AssembleData(AccessLevel accessLevel, int hours, byte[] password)
    {
        // For example, Release (3) with 500000 hours (0x7A120) gives the bytes 0x67, 0xA1, 0x20
        // followed by the two password bytes. The password array needs at least two bytes, and
        // hour bits above bit 20 are dropped.
        byte[] retArray = new byte[5];
        retArray[0] |= (byte)(0b01100000 & ((int)accessLevel << 5)); // put the level into the upper bits of the first byte
        retArray[0] |= (byte)(0b00011111 & (hours >> 16)); // bits 16-20 of the hours
        retArray[1] |= (byte)(0b11111111 & (hours >> 8)); // bits 8-15 of the hours
        retArray[2] |= (byte)(0b11111111 & hours); // bits 0-7 of the hours
        retArray[3] |= password[0]; // first byte of the password
        retArray[4] |= password[1]; // second byte of the password
        return retArray;
    }

    private int GetHoursFromUnixEpoch(DateTime dateTime)
    {
        TimeSpan offset = (dateTime - DateTime.UnixEpoch);
        // Days*24 + Hours discards minutes and seconds, rounding toward zero. Dates before the
        // epoch give negative values.
        return offset.Hours + offset.Days * 24;
    }

    private byte[] GenerateHash(byte[] data)
    {
        return System.Security.Cryptography.SHA256.Create().ComputeHash(data);
    }

    private string GenerateDeviceId()
    {
        // Only the Windows device id component is configured, and both AccessCode and AccessToken
        // build the id this same way.
        return new DeviceIdBuilder()
            .OnWindows(windows => windows
                .AddWindowsDeviceId()).ToString();
    }
    
    private static void SeparateData(byte[] data, out int feature, out DateTime expirationDate, out byte[] password)
    {
        // The top three bits of the first byte are read as the level, which inverts AssembleData's
        // shift by 5.
        feature = data[0] >> 5;
        // Rebuilds the 21-bit hour count. With 0x67, 0xA1, 0x20 this is 7*65536 + 161*256 + 32 =
        // 500000.
        int hours = ((data[0] & 0b00011111) << 16) + (data[1] << 8) + (data[2]);
        expirationDate = DateTime.UnixEpoch.AddHours(hours);
        // The input needs at least five bytes, otherwise the indexing or the slice throws.
        password = data.AsSpan().Slice(3, 2).ToArray();
    }
}
