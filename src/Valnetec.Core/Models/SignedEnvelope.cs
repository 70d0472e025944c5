namespace Valnetec.Core.Models;

/// <summary>
/// A signed payload as the server sent it: the exact payload bytes and the signature over them,
/// both Base64. Keeping the bytes as text lets the envelope be re-serialized with any JSON options
/// without breaking the signature.
/// </summary>
public sealed record SignedEnvelope(string Payload, string Signature);
