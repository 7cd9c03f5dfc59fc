/*
 * Creates and derives X25519 key pairs as base64 strings. GenerateKeyPair draws 32 random bytes,
 * clamps them and hands them to GetPublicKey, which runs the Montgomery ladder in
 * ScalarMultiplication on the base point u = 9 using BigInteger arithmetic mod 2^255 − 19.
 * Clamping is repeated at each layer, and it is idempotent, so clamping already-clamped bytes
 * changes nothing. GetPublicKeyFromPrivateKey is the lenient entry point, returning an empty
 * string where GetPublicKey would throw.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace ValdaLix.Services;

/// <summary>
/// Pure C# Montgomery-ladder Curve25519 (X25519) implementation
/// used to generate WireGuard key pairs.
/// </summary>
public static class Curve25519
{
    /// <summary>
    /// P is the field prime. A24 is the ladder's doubling constant (A − 2) / 4 for this curve.
    /// </summary>
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    private static readonly BigInteger A24 = 121665;

    public static (string PrivateKeyBase64, string PublicKeyBase64) GenerateKeyPair()
    {
        var privateKeyBytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(privateKeyBytes);
        }

        // Curve25519 bit clamping requirements (RFC 7748)
        privateKeyBytes[0] &= 248;
        // These steps clear the low 3 bits, making the scalar a multiple of 8, clear bit 255 and
        // set bit 254. The stored private key is therefore already clamped.
        privateKeyBytes[31] &= 127;
        privateKeyBytes[31] |= 64;

        var publicKeyBytes = GetPublicKey(privateKeyBytes);
        return (Convert.ToBase64String(privateKeyBytes), Convert.ToBase64String(publicKeyBytes));
    }

    public static string GetPublicKeyFromPrivateKey(string privateKeyBase64)
    {
        // Null or blank input, bad base64 and a wrong length all return an empty string instead of
        // throwing; a 32-byte key is 44 base64 characters.
        if (string.IsNullOrWhiteSpace(privateKeyBase64)) return string.Empty;
        try
        {
            var privateKeyBytes = Convert.FromBase64String(privateKeyBase64.Trim());
            if (privateKeyBytes.Length != 32) return string.Empty;
            var publicKeyBytes = GetPublicKey(privateKeyBytes);
            return Convert.ToBase64String(publicKeyBytes);
        }
        catch
        {
            return string.Empty;
        }
    }

    public static byte[] GetPublicKey(byte[] privateKey)
    {
        // Unlike GetPublicKeyFromPrivateKey, this throws on bad input.
        if (privateKey == null || privateKey.Length != 32)
            throw new ArgumentException("Private key must be 32 bytes.", nameof(privateKey));

        // Clamp the scalar before computing public key
        var clampedScalar = new byte[32];
        Array.Copy(privateKey, clampedScalar, 32);
        clampedScalar[0] &= 248;
        clampedScalar[31] &= 127;
        clampedScalar[31] |= 64;

        var basepoint = new byte[32];
        // The base point u = 9 in little-endian form is byte 0 = 9 with the rest zero.
        basepoint[0] = 9;

        return ScalarMultiplication(clampedScalar, basepoint);
    }

    public static byte[] ScalarMultiplication(byte[] scalar, byte[] point)
    {
        if (scalar.Length != 32 || point.Length != 32)
            throw new ArgumentException("Inputs must be 32 bytes.");

        // Clamp scalar per RFC 7748
        var clampedScalar = new byte[32];
        Array.Copy(scalar, clampedScalar, 32);
        clampedScalar[0] &= 248;
        clampedScalar[31] &= 127;
        clampedScalar[31] |= 64;

        // Both inputs are read little-endian; u is reduced mod P.
        var k = ToUnsignedBigInteger(clampedScalar);
        var u = ToUnsignedBigInteger(point) % P;

        // (x_2 : z_2) starts at the point at infinity (1 : 0) and (x_3 : z_3) starts at u.
        BigInteger x_2 = 1;
        var x_3 = u;
        BigInteger z_2 = 0;
        BigInteger z_3 = 1;
        int swap = 0;

        // Bit 255 is always clear after clamping, so starting at bit 254 covers every set bit.
        for (int t = 254; t >= 0; t--)
        {
            int k_t = (int)((k >> t) & BigInteger.One);
            // A swap happens only when the bit differs from the previous one. For bits 1 then 1,
            // the first step swaps and the second XORs to 0, so the registers stay swapped.
            swap ^= k_t;

            if (swap != 0)
            {
                // Conditional swap
                var temp1 = x_2; x_2 = x_3; x_3 = temp1;
                var temp2 = z_2; z_2 = z_3; z_3 = temp2;
            }

            swap = k_t;

            var A = (x_2 + z_2) % P;
            var AA = (A * A) % P;
            var B = (x_2 - z_2) % P;
            // BigInteger's % keeps the sign of the dividend, so negative results get P added to
            // land in [0, P).
            if (B.Sign < 0) B = (B % P) + P;
            var BB = (B * B) % P;
            var E = (AA - BB) % P;
            if (E.Sign < 0) E = (E % P) + P;

            var C = (x_3 + z_3) % P;
            var D = (x_3 - z_3) % P;
            if (D.Sign < 0) D = (D % P) + P;

            var DA = (D * A) % P;
            var CB = (C * B) % P;

            var sumDACB = (DA + CB) % P;
            // Differential addition sets x_3 = (DA + CB)^2 and z_3 = u · (DA − CB)^2.
            x_3 = (sumDACB * sumDACB) % P;

            var diffDACB = (DA - CB) % P;
            if (diffDACB.Sign < 0) diffDACB = (diffDACB % P) + P;
            z_3 = (u * ((diffDACB * diffDACB) % P)) % P;

            // Doubling sets x_2 = AA · BB and z_2 = E · (AA + A24 · E).
            x_2 = (AA * BB) % P;

            var AA_plus_A24E = (AA + (A24 * E) % P) % P;
            z_2 = (E * AA_plus_A24E) % P;
        }

        if (swap != 0)
        {
            var temp1 = x_2; x_2 = x_3; x_3 = temp1;
            var temp2 = z_2; z_2 = z_3; z_3 = temp2;
        }

        // Since P is prime, z^(P−2) mod P is the inverse of z.
        var z_2_inverse = BigInteger.ModPow(z_2, P - 2, P);
        var resultBigInt = (x_2 * z_2_inverse) % P;
        if (resultBigInt.Sign < 0)
        {
            resultBigInt = (resultBigInt % P) + P;
        }

        return To32Bytes(resultBigInt);
    }

    private static BigInteger ToUnsignedBigInteger(byte[] bytes)
    {
        // The extra zero byte keeps BigInteger from reading a set top bit as a sign; without it,
        // byte 31 = 0x80 would give a negative number.
        var extended = new byte[bytes.Length + 1];
        Array.Copy(bytes, extended, bytes.Length);
        return new BigInteger(extended);
    }

    private static byte[] To32Bytes(BigInteger n)
    {
        // The result is below P < 2^255, so it fits in 32 little-endian bytes, and shorter arrays
        // are zero-padded; for example, 9 becomes [9, 0, …, 0].
        var bytes = n.ToByteArray();
        var result = new byte[32];
        int copyLen = Math.Min(bytes.Length, 32);
        for (int i = 0; i < copyLen; i++)
        {
            result[i] = bytes[i];
        }
        return result;
    }
}
