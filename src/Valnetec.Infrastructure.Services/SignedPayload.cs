using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Valnetec.Core.Models;

namespace Valnetec.Infrastructure.Services;

/// <summary>
/// Checks and carries the server's signed envelopes (licence tokens, update manifests). The
/// signature is ECDSA P-256 with SHA-256 over the exact payload bytes, in the IEEE P1363 form .NET
/// uses by default, the same form as an update package's signature.
/// </summary>
public static class SignedPayload
{
    // Fixed options, so the same envelope and key always give equal records: StageAsync compares
    // two results by record equality.
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Verifies the signature with the PEM public key, then reads T from the signed bytes. Every
    /// failure of the envelope itself (bad Base64, bad signature, unreadable or null payload) is a
    /// CryptographicException, which callers treat as "not trusted".
    /// </summary>
    public static T Verify<T>(SignedEnvelope envelope, string publicKeyPem)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        byte[] payload, signature;
        try
        {
            payload = Convert.FromBase64String(envelope.Payload ?? "");
            signature = Convert.FromBase64String(envelope.Signature ?? "");
        }
        catch (FormatException exception)
        {
            throw new CryptographicException("Подпись или данные закодированы неверно.", exception);
        }

        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            throw new CryptographicException("Подпись не совпадает.");

        try
        {
            return JsonSerializer.Deserialize<T>(payload, Options)
                ?? throw new CryptographicException("Подписанные данные пусты.");
        }
        catch (JsonException exception)
        {
            throw new CryptographicException("Подписанные данные не читаются.", exception);
        }
    }

    /// <summary>
    /// The envelope as a bearer token: Base64Url of the payload bytes and of the signature joined
    /// by a dot, so it fits an Authorization header; the server decodes both parts back into the
    /// envelope.
    /// </summary>
    public static string ToBearer(SignedEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return Base64Url.EncodeToString(Convert.FromBase64String(envelope.Payload)) + "." +
               Base64Url.EncodeToString(Convert.FromBase64String(envelope.Signature));
    }
}
