/*
 * Checks license serials offline against a machine code and reports the outcome as a result record
 * instead of throwing. Validate normalizes the serial, then takes the V6 path when the third
 * dash-separated part is "V6" and the V5 path otherwise. Each path splits off the two text
 * prefixes, decodes the Crockford Base32 body and checks its fixed length. V5 then authenticates
 * the body with a truncated HMAC-SHA256 tag, and V6 with an ECDSA P-256 signature. Both paths end
 * in ValidatePayload, which checks product, type prefix, hardware token and expiry in that order.
 * Format problems are raised as FormatException and turned into failure messages at the top.
 */
namespace GarveRia.Security.Licensing;

/// <summary>
/// Decoded license contents. V5 serials carry no duration or start, so those two values are derived
/// from the type's standard length.
/// </summary>
internal sealed record RentatroLicensePayload(
    int Version,
    string Contract,
    string LicenseId,
    string ProductId,
    string LicenseTypeCode,
    string LicenseTypeName,
    DateTimeOffset StartsAtUtc,
    DateTimeOffset ExpiresAtUtc,
    int DurationDays,
    string HardwareToken);

/// <summary>
/// Payload is set only on success, so callers check IsValid before reading it.
/// </summary>
internal sealed record RentatroLicenseValidationResult(
    bool IsValid,
    string Message,
    RentatroLicensePayload? Payload)
{
    public static RentatroLicenseValidationResult Success(RentatroLicensePayload payload)
        => new(true, "Licencia válida.", payload);

    public static RentatroLicenseValidationResult Failure(string message)
        => new(false, message, null);
}

internal sealed class RentatroLicenseValidator
{
    private const string ExpectedProduct = "GARVERIA";
    private const string ExpectedProductPrefix = "UNC";
    /// <summary>
    /// Decoded V5 bodies are 19 payload bytes plus a 10-byte tag (29 in all). V6 bodies are 22
    /// payload bytes plus a 64-byte signature (86 in all).
    /// </summary>
    private const int V5PayloadLength = 19;
    private const int V5TagLength = 10;
    private const int V6PayloadLength = 22;
    private const int V6SignatureLength = 64;
    /// <summary>
    /// Byte 1 of every payload must equal ProductCode, and V6 byte 19 must equal V6KeySlot.
    /// </summary>
    private const byte ProductCode = 3;
    private const byte V6KeySlot = 1;
    /// <summary>
    /// Expiry is stored as an unsigned 16-bit day count from this UTC midnight, so the latest
    /// expiry that can be expressed is 65535 days after it.
    /// </summary>
    private static readonly DateTimeOffset Epoch =
        new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);

    // Public key of WELNETIX BIOS License Manager (ECDSA P-256). It contains no private key.
    private const string V6PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPDXUFiehtl5+OFhX8dR+vJRkm+wR
aNNlS4ywkGJlJUTOW4qOgv26XzncoinwkJ72BX7schNtYGwdDLTvw8GPDA==
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// HMAC key for V5 tags; a tag passes only if it was computed with this same key.
    /// </summary>
    private static readonly byte[] V5ProductKey = Convert.FromHexString(
        "0000000000000000000000000000000000000000000000000000000000000000");

    /// <summary>
    /// Blank input and the caught exception types become failures instead of exceptions. When
    /// nowUtc is given, it replaces the current clock in the expiry check.
    /// </summary>
    public RentatroLicenseValidationResult Validate(
        string serial,
        string machineCode,
        DateTimeOffset? nowUtc = null)
    {
        if (string.IsNullOrWhiteSpace(serial))
            return RentatroLicenseValidationResult.Failure(
                "Debe ingresar el serial generado por WELNETIX BIOS License Manager.");
        try
        {
            var normalized = NormalizeSerial(serial);

            // Routing looks only at the third part, and ExtractBody repeats that check on each
            // path.
            return LooksLikeV6(normalized)
                ? ValidateV6(normalized, machineCode, nowUtc)
                : ValidateV5(normalized, machineCode, nowUtc);
        }
        catch (FormatException exception)
        {
            // FormatException messages are written for the user, so they are passed through
            // unchanged.
            return RentatroLicenseValidationResult.Failure(exception.Message);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            System.Security.Cryptography.CryptographicException or
            InvalidOperationException)
        {
            // Argument, cryptographic and invalid-operation errors from decoding or key handling
            // all collapse into one generic message.
            return RentatroLicenseValidationResult.Failure(
                "La licencia está incompleta, dañada o no es compatible con GARVERIA.");
        }
    }

    /// <summary>
    /// Removes all whitespace, even inside parts, uppercases the text and drops empty dash
    /// segments. For example, " unc-p1--ab cd-ef " becomes "UNC-P1-ABCD-EF".
    /// </summary>
    public static string NormalizeSerial(string serial)
    {
        var compact = new string(serial.Where(character => !char.IsWhiteSpace(character))
            .Select(char.ToUpperInvariant).ToArray());
        var parts = compact.Split('-',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Four parts is the V5 minimum; a four-part V6 serial passes here and is rejected later by
        // ExtractBody.
        if (parts.Length < 4)
            throw new FormatException(
                "Formato de serial no reconocido. Utilice un serial UNC generado por " +
                "WELNETIX BIOS License Manager.");

        return string.Join('-', parts);
    }

    private static RentatroLicenseValidationResult ValidateV5(
        string serial,
        string? machineCode,
        DateTimeOffset? nowUtc)
    {
        // The prefixes come from the readable text, which the tag does not cover; ValidatePayload
        // checks them against the authenticated bytes.
        var body = ExtractBody(serial, false, out var productPrefix, out var typePrefix);
        var bytes = CrockfordBase32.Decode(body);

        // A decode of any length other than 29 bytes is a format error, not an authentication
        // failure.
        if (bytes.Length != V5PayloadLength + V5TagLength)
            throw new FormatException("El serial V5 está incompleto o tiene una longitud incorrecta.");

        var payloadBytes = bytes.AsSpan(0, V5PayloadLength).ToArray();
        var tag = bytes.AsSpan(V5PayloadLength, V5TagLength).ToArray();

        using var hmac = new System.Security.Cryptography.HMACSHA256(V5ProductKey);
        // Only the first 10 of the 32 HMAC bytes are compared, in constant time, and this happens
        // before any field is parsed.
        var computed = hmac.ComputeHash(payloadBytes).AsSpan(0, V5TagLength).ToArray();
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(tag, computed))
            return RentatroLicenseValidationResult.Failure(
                "La licencia V5 no es auténtica o fue modificada.");

        var payload = DeserializeV5(payloadBytes);
        return ValidatePayload(payload, productPrefix, typePrefix, machineCode, nowUtc);
    }

    private static RentatroLicenseValidationResult ValidateV6(
        string serial,
        string? machineCode,
        DateTimeOffset? nowUtc)
    {
        var body = ExtractBody(serial, true, out var productPrefix, out var typePrefix);
        var bytes = CrockfordBase32.Decode(body);

        if (bytes.Length != V6PayloadLength + V6SignatureLength)
            throw new FormatException("El serial V6 está incompleto o tiene una longitud incorrecta.");

        var payloadBytes = bytes.AsSpan(0, V6PayloadLength).ToArray();
        var signature = bytes.AsSpan(V6PayloadLength, V6SignatureLength).ToArray();
        // The payload is parsed before the signature is checked. A bad version, product, type,
        // duration or key slot therefore reports its specific format message even when the body is
        // unsigned.
        var payload = DeserializeV6(payloadBytes);

        using var ecdsa = System.Security.Cryptography.ECDsa.Create();
        // The public key is imported from the embedded PEM on every call.
        ecdsa.ImportFromPem(V6PublicKeyPem);

        // The signature is read as raw 32-byte r and s values (IEEE P1363), not DER, over the 22
        // payload bytes hashed with SHA-256.
        if (!ecdsa.VerifyData(
            payloadBytes,
            signature,
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return RentatroLicenseValidationResult.Failure(
                "La licencia V6 no es auténtica o fue modificada.");

        return ValidatePayload(payload, productPrefix, typePrefix, machineCode, nowUtc);
    }

    private static RentatroLicenseValidationResult ValidatePayload(
        RentatroLicensePayload payload,
        string productPrefix,
        string typePrefix,
        string? machineCode,
        DateTimeOffset? nowUtc)
    {
        // Checks run in a fixed order and the first mismatch wins, so a wrong text prefix is
        // reported before any type or hardware check.
        if (!string.Equals(productPrefix, ExpectedProductPrefix, StringComparison.Ordinal)
            || !string.Equals(payload.ProductId, ExpectedProduct, StringComparison.Ordinal))
            return RentatroLicenseValidationResult.Failure(
                "Este serial pertenece a otro sistema y no puede activar GARVERIA.");

        // The type prefix in the text must map to the same code as the authenticated type byte. P1
        // with byte 3 (PRO1Y) passes, but P1 with byte 4 fails. An unknown prefix throws and
        // becomes a format failure.
        var expectedType = TypeCodeFromPrefix(typePrefix);
        if (!string.Equals(expectedType, payload.LicenseTypeCode, StringComparison.Ordinal))
            return RentatroLicenseValidationResult.Failure(
                "La licencia fue alterada o contiene un tipo de licencia incorrecto.");

        // Recomputes the token from the supplied machine code and compares it with the
        // 11-character token carried in the payload.
        var currentToken = CreateHardwareToken(machineCode);
        if (!FixedTimeTextEquals(payload.HardwareToken, currentToken))
            return RentatroLicenseValidationResult.Failure(
                "Este serial no pertenece a este equipo. Copie nuevamente el código del equipo " +
                "y genere otro serial.");

        // The comparison uses UTC calendar dates, so a license stays valid through its whole
        // expiry day and fails from the next UTC day.
        var now = (nowUtc ?? DateTimeOffset.UtcNow).ToUniversalTime();
        if (now.UtcDateTime.Date > payload.ExpiresAtUtc.UtcDateTime.Date)
            return RentatroLicenseValidationResult.Failure("La licencia está vencida.");

        return RentatroLicenseValidationResult.Success(payload);
    }

    /// <summary>
    /// Byte 0 is version 5, byte 1 the product, byte 2 the type, bytes 3-4 the big-endian expiry
    /// days, 5-12 the hardware token and 13-16 the license id (8 hex characters). Bytes 17-18 are
    /// not read.
    /// </summary>
    private static RentatroLicensePayload DeserializeV5(ReadOnlySpan<byte> data)
    {
        if (data.Length != V5PayloadLength || data[0] != 5)
            throw new FormatException("La licencia V5 no tiene una versión compatible.");

        EnsureProduct(data[1]);
        var typeCode = DecodeLicenseType(data[2]);
        // For example, bytes 01 2C read as 300, so the license expires 300 days after Epoch.
        var expiresAt = Epoch.AddDays(
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.Slice(3, 2)));
        var tokenBytes = data.Slice(5, 8);
        var hardwareToken = Base64Url(tokenBytes);
        var licenseId = Convert.ToHexString(data.Slice(13, 4));
        // A PRO1Y license expiring on day E starts on day E minus 365. CUSTOM returns 0, so its
        // start equals its expiry.
        var duration = StandardDurationDays(typeCode);
        return new RentatroLicensePayload(
            5,
            "V5 HMAC",
            licenseId,
            ExpectedProduct,
            typeCode,
            TypeName(typeCode),
            duration > 0 ? expiresAt.AddDays(-duration) : expiresAt,
            expiresAt,
            duration,
            hardwareToken);
    }

    /// <summary>
    /// Byte 0 is version 6, byte 1 the product, byte 2 the type, 3-4 the expiry days, 5-6 the
    /// duration days, 7-14 the hardware token, 15-18 the license id and 19 the key slot. Bytes
    /// 20-21 are not read.
    /// </summary>
    private static RentatroLicensePayload DeserializeV6(ReadOnlySpan<byte> data)
    {
        if (data.Length != V6PayloadLength || data[0] != 6)
            throw new FormatException("La licencia V6 no tiene una versión compatible.");

        EnsureProduct(data[1]);
        var typeCode = DecodeLicenseType(data[2]);
        var expiresAt = Epoch.AddDays(
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.Slice(3, 2)));
        var duration = System.Buffers.Binary.BinaryPrimitives
            .ReadUInt16BigEndian(data.Slice(5, 2));

        // Duration is unsigned, so zero is the only value this check can catch.
        if (duration <= 0)
            throw new FormatException("La duración incluida en la licencia V6 no es válida.");

        var tokenBytes = data.Slice(7, 8);
        var hardwareToken = Base64Url(tokenBytes);
        var licenseId = Convert.ToHexString(data.Slice(15, 4));
        // V5PayloadLength is used here as the index 19, the key-slot offset right after the
        // license id.
        var keySlot = data[V5PayloadLength];

        if (keySlot != V6KeySlot)
            throw new FormatException("La licencia V6 utiliza una clave pública no reconocida.");

        return new RentatroLicensePayload(
            6,
            "V6 ECDSA",
            licenseId,
            ExpectedProduct,
            typeCode,
            TypeName(typeCode),
            expiresAt.AddDays(-duration),
            expiresAt,
            duration,
            hardwareToken);
    }

    /// <summary>
    /// Parts 0 and 1 are the product and type prefixes. The body is every later part (for V6, every
    /// part after "V6") joined without dashes before Base32 normalization. For example,
    /// UNC-P1-V6-ABCD-EFGH gives the body ABCDEFGH.
    /// </summary>
    private static string ExtractBody(
        string serial,
        bool v6,
        out string productPrefix,
        out string typePrefix)
    {
        var parts = serial.Split('-',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        int firstBodyPart;
        if (v6)
        {
            if (parts.Length < 5 || !string.Equals(parts[2], "V6", StringComparison.Ordinal))
                throw new FormatException("Formato de licencia V6 no válido.");
            firstBodyPart = 3;
        }
        else
        {
            // Each path refuses the other's serial, because V5 rejects a third part of exactly V6.
            if (parts.Length < 4 || string.Equals(parts[2], "V6", StringComparison.Ordinal))
                throw new FormatException("Formato de licencia V5 no válido.");
            firstBodyPart = 2;
        }

        productPrefix = parts[0];
        typePrefix = parts[1];
        return CrockfordBase32.Normalize(string.Concat(parts.Skip(firstBodyPart)));
    }

    /// <summary>
    /// More than two parts are needed so that parts[2] exists; every other serial is treated as V5.
    /// </summary>
    private static bool LooksLikeV6(string serial)
    {
        var parts = serial.Split('-',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length > 2
            && string.Equals(parts[2], "V6", StringComparison.Ordinal);
    }

    private static void EnsureProduct(byte productCode)
    {
        if (productCode != ProductCode)
            throw new FormatException("La licencia pertenece a otro producto de WELNETIX BIOS.");
    }

    /// <summary>
    /// Byte values 1 to 5 map to type codes; any other byte throws a format error.
    /// </summary>
    private static string DecodeLicenseType(byte value) => value switch
    {
        1 => "DEMO7",
        2 => "TRIAL10",
        3 => "PRO1Y",
        4 => "PRO2Y",
        5 => "CUSTOM",
        _ => throw new FormatException("El tipo de licencia no es reconocido.")
    };

    /// <summary>
    /// Prefixes are matched case-sensitively, which works because NormalizeSerial uppercases the
    /// serial first.
    /// </summary>
    private static string TypeCodeFromPrefix(string prefix) => prefix switch
    {
        "D7" => "DEMO7",
        "T10" => "TRIAL10",
        "P1" => "PRO1Y",
        "P2" => "PRO2Y",
        "C" => "CUSTOM",
        _ => throw new FormatException("El prefijo del tipo de licencia no es reconocido.")
    };

    /// <summary>
    /// Unknown codes get a fallback name instead of an exception.
    /// </summary>
    private static string TypeName(string typeCode) => typeCode switch
    {
        "DEMO7" => "Demo 7 días",
        "TRIAL10" => "Temporal 10 días",
        "PRO1Y" => "Profesional 1 año",
        "PRO2Y" => "Profesional 2 años",
        "CUSTOM" => "Personalizada",
        _ => "Desconocida"
    };

    /// <summary>
    /// CUSTOM and any other code give 0, which DeserializeV5 treats as having no standard duration.
    /// </summary>
    private static int StandardDurationDays(string typeCode) => typeCode switch
    {
        "DEMO7" => 7,
        "TRIAL10" => 10,
        "PRO1Y" => 365,
        "PRO2Y" => 730,
        _ => 0
    };

    /// <summary>
    /// Only letters and digits are kept, uppercased, so machine codes that differ only in dashes,
    /// spaces or case produce the same token. The SHA-256 of that UTF-8 text is cut to 8 bytes,
    /// which gives an 11-character token.
    /// </summary>
    private static string CreateHardwareToken(string? machineCode)
    {
        var normalized = new string(machineCode!
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(normalized));
        return Base64Url(bytes.AsSpan(0, 8));
    }

    /// <summary>
    /// Standard Base64 with padding stripped, '+' turned into '-' and '/' into '_'. Eight bytes
    /// give 12 characters with one '=', so 11 remain after trimming.
    /// </summary>
    private static string Base64Url(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>
    /// Unequal lengths return false at once; only inputs of equal length reach the constant-time
    /// byte comparison.
    /// </summary>
    private static bool FixedTimeTextEquals(string left, string right)
    {
        var leftBytes = System.Text.Encoding.ASCII.GetBytes(left);
        var rightBytes = System.Text.Encoding.ASCII.GetBytes(right);
        return leftBytes.Length == rightBytes.Length
            && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                leftBytes, rightBytes);
    }
}
