using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace RentaRel.Signotaur.Common.Utils;

[Obfuscation(Feature = "necrobit", Exclude = false)]
public class ApiKeyUtils
{
    private const int _numberOfKeyBytesToGenerate = 32;
    private const int _prefixLength = 6;
    /// <summary>
    /// ceil(32*4/3.0) = 43; standard padded Base64 of 32 bytes is 44 characters, including one '='.
    /// </summary>
    private static readonly int _base64EncodedLength = (int)Math.Ceiling(_numberOfKeyBytesToGenerate * 4 / 3.0);

    /// <summary>
    /// 6 + 43 = 49; keys of length 50 are also accepted, which allows for the trailing '=' from
    /// GenerateApiKey.
    /// </summary>
    public static readonly int ExpectedApiKeyLength = _prefixLength + _base64EncodedLength;


    /// <summary>
    /// Determines whether the specified API key has the correct length.
    /// </summary>
    /// <param name="apiKey">The API key to validate.</param>
    /// <returns>
    /// <c>true</c> if the API key is not null and its length matches the expected API key length;
    /// otherwise, <c>false</c>.
    /// </returns>
    /// <remarks>
    /// This method only checks the length of the API key and does not validate
    /// its format or whether it exists in the database.
    /// Use this for quick validation before performing database lookups.
    /// </remarks>
    public static bool IsValidApiKeyLength([NotNullWhen(true)] string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return false;
        }
        
        var apiKeyLength = apiKey.Length;
        // Accepts exactly 49 or 50 characters.
        return apiKeyLength >= ExpectedApiKeyLength && apiKeyLength <= ExpectedApiKeyLength + 1;
    }

    /// <summary>
    /// Determines whether the specified API key has a valid format.
    /// </summary>
    /// <param name="apiKey">The API key to validate.</param>
    /// <returns>
    /// <c>true</c> if the API key has the correct length and is Base64 URL-safe encoded; 
    /// otherwise, <c>false</c>.
    /// </returns>
    /// <remarks>
    /// This method checks both the length and the character set of the API key.
    /// It performs lightweight validation without database access, making it suitable
    /// for early validation in authentication pipelines.
    /// </remarks>
    public static bool IsWellFormedApiKey([NotNullWhen(true)] string? apiKey)
    {
        if (!IsValidApiKeyLength(apiKey))
        {
            return false;
        }
        
        // '=' passes this check anywhere in the key, not only at the end.
        foreach (var c in apiKey!)
        {
            if (!IsBase64UrlCharacter(c))
            {
                return false;
            }
        }

        // The first 6 characters must decode to exactly four bytes of the ID.
        if (!TryDecodeApiKeyPrefixToId(apiKey.Substring(0, _prefixLength), out var _))
        {
            return false;
        }

        return true;
    }

    private static bool IsBase64UrlCharacter(char c)
    {
        // Base64 URL-safe alphabet plus padding
        return c is >= 'A' and <= 'Z' ||
               c is >= 'a' and <= 'z' ||
               c is >= '0' and <= '9' ||
               c is '-' or '_' or '=';
    }

    /// <summary>
    /// Generates a new cryptographically secure API key.
    /// </summary>
    /// <returns>A Base64 URL-safe encoded string containing 32 random bytes.</returns>
    /// <remarks>
    /// The generated API key uses only URL-safe characters and can be safely
    /// used in URLs, HTTP headers, and database text fields.
    /// </remarks>
    public static string GenerateApiKey()
    {
        var apiKeyBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(_numberOfKeyBytesToGenerate);
        // Padding is kept, so the secret part is 44 characters, ending in '='.
        return Convert.ToBase64String(apiKeyBytes).Replace("+", "-").Replace("/", "_");
    }

    public static string ConstructFullApiKey(int id, string apiKey)
    {
        return GenerateApiKeyPrefixFromId(id) + apiKey;
    }

    public static (string, string) DeconstructFullApiKey(string fullApiKey)
    {
        // A 6-character key is allowed and yields an empty secret part.
        if (fullApiKey.Length < _prefixLength)
        {
            throw new ArgumentException("Invalid API key: too short");
        }
        var apiKeyId = fullApiKey.Substring(0, _prefixLength);
        var apiKey = fullApiKey.Substring(_prefixLength);
        return (apiKeyId, apiKey);
    }

    public static string GenerateApiKeyPrefixFromId(int id)
    {
        // Four bytes encode to 8 characters, "xxxxxx==". Trimming the '=' leaves 6, so PadRight
        // never adds any. The bytes follow machine endianness.
        return Convert.ToBase64String(BitConverter.GetBytes(id)).Replace("+", "-").Replace("/", "_").TrimEnd('=').PadRight(_prefixLength, '=');
    }

    /// <summary>
    /// Decodes the API key identifier prefix and converts it to its numeric ID.
    /// </summary>
    /// <param name="apiKeyPrefix">The 6-character Base64 URL-safe encoded prefix from the API key.</param>
    /// <returns>The integer ID decoded from the prefix.</returns>
    /// <remarks>
    /// This method expects the prefix containing only the first 6 characters of an API key.
    /// It reverses the encoding process:
    /// 1. Normalizes Base64 URL-safe format to standard Base64 (handles -, _ characters)
    /// 2. Adds padding if necessary (adds = characters to make length multiple of 4)
    /// 3. Converts Base64 string back to byte array
    /// 4. Converts bytes back to integer using the same endianness as encoding
    /// </remarks>
    public static int DecodeApiKeyPrefixToId(string apiKeyPrefix)
    {
        if (!TryDecodeApiKeyPrefixToId(apiKeyPrefix, out var id))
        {
            throw new ArgumentException($"Invalid API key prefix. Expected {_prefixLength} Base64 URL-safe characters.");
        }

        return id;
    }

    /// <summary>
    /// Attempts to decode the API key identifier prefix and convert it to its numeric ID.
    /// </summary>
    public static bool TryDecodeApiKeyPrefixToId(string apiKeyPrefix, out int id)
    {
        id = 0;

        // Any length other than exactly 6 is rejected before decoding.
        if (apiKeyPrefix.Length != _prefixLength)
        {
            return false;
        }

        // Convert from Base64 URL-safe back to standard Base64
        var standardBase64 = apiKeyPrefix.Replace("-", "+").Replace("_", "/");
    
        // Add padding if necessary
        while (standardBase64.Length % 4 != 0)
        {
            standardBase64 += "=";
        }

        Span<byte> idBytes = stackalloc byte[sizeof(int)];
        // A buffer that is too small makes TryFromBase64String return false, so a prefix that
        // decodes to more than 4 bytes is rejected as well.
        if (!Convert.TryFromBase64String(standardBase64, idBytes, out var bytesWritten) || bytesWritten != idBytes.Length)
        {
            return false;
        }

        // Uses the same native endianness as GetBytes in GenerateApiKeyPrefixFromId.
        id = BitConverter.ToInt32(idBytes);
        return true;
    }
}
