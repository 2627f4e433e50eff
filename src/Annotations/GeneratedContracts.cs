/*
 * Holds RSA public key material for two trust sets, one production key and a list of test keys,
 * each with identifying string constants. Both stores return their keys as RSAParameters values
 * built from private byte arrays, cloning the arrays each time. Production-host detection is a
 * prefix check between two Messages strings.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Resources;

namespace Annotations;

public static class ProductionKeyStore
{
    public const string ProductionKeyId = "gallano-ad-production-2026-10-25";
    public const string ProductionKeyDate = "2026-10-25";
    public const string ProductionKeyFingerprint = "sha256:2741584db2d0c214ec1e58fb0e472f849c040b4d2d81a210fd2eb2e452c10330";
    /// <summary>
    /// Re-evaluated on every access; the StartsWith check is ordinal, so it is case-sensitive and
    /// ignores culture.
    /// </summary>
    public static bool IsProductionHost => Messages.Gh().StartsWith(Messages.GI(), StringComparison.Ordinal);

    /// <summary>
    /// Builds a new RSAParameters on each call, and the Clone calls keep callers from altering the
    /// static arrays through the returned struct.
    /// </summary>
    public static RSAParameters GetPublicKey() => new RSAParameters
    {
        Modulus = (byte[])PublicKeyModulus.Clone(),
        Exponent = (byte[])PublicKeyExponent.Clone()
    };

    private static readonly byte[] PublicKeyModulus = new byte[] { 0x00 };

    private static readonly byte[] PublicKeyExponent = new byte[] { 1, 0, 1 };
}

public static class TestKeyStore
{
    public const string TestKeyId = "test-recette-2026-10-25";
    public const string TestKeyFingerprint = "sha256:31b2dfb7c132ac82ca21057182b32430e35b03253ff84e9a6336ddc05f2e4f0a";
    /// <summary>
    /// Returns a new single-entry list on every call, with cloned arrays, so callers may change it
    /// freely.
    /// </summary>
    public static IReadOnlyList<RSAParameters> GetTestKeys() => new List<RSAParameters>()
    {
        new RSAParameters()
        {
            Modulus = (byte[])AcceptanceTrustedPublicKeyModulus.Clone(),
            Exponent = (byte[])AcceptanceTrustedPublicKeyExponent.Clone()
        },
    };

    private static readonly byte[] AcceptanceTrustedPublicKeyModulus = new byte[] { 0x00 };

    private static readonly byte[] AcceptanceTrustedPublicKeyExponent = new byte[] { 1, 0, 1 };
}
