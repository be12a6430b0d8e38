/*
 * Implements Ed25519 key derivation, signing and verification with plain BigInteger arithmetic,
 * plus hex helpers. Points are held in extended projective coordinates (X, Y, Z, T). PointAdd is
 * the single group operation, and ScalarMul builds on it by double-and-add. EncodePoint and
 * TryDecodePoint convert points to and from the 32-byte compressed form. PublicKeyFromSeed and
 * Sign hash and clamp the 32-byte seed in the same way, and Verify checks a 64-byte signature
 * against a 32-byte public key using only the static constants below.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace HydroStudio;

internal static class Ed25519Crypto
{
    /// <summary>
    /// Field prime 2^255 - 19; every coordinate is reduced into [0, P).
    /// </summary>
    private static readonly BigInteger P = (BigInteger.One << 255) - 19;
    /// <summary>
    /// Order of the prime-order subgroup generated by BasePoint; hashes are reduced mod L and a
    /// signature's S half must be below it.
    /// </summary>
    private static readonly BigInteger L = (BigInteger.One << 252) +
        BigInteger.Parse("27742317777372353535851937790883648493", CultureInfo.InvariantCulture);
    /// <summary>
    /// Curve constant d = -121665/121666 mod P. Static initializers run in text order, so P must
    /// stay declared above this line.
    /// </summary>
    private static readonly BigInteger D = Mod(Mod(-121665, P) * ModInverse(121666, P), P);
    /// <summary>
    /// 2d is precomputed because PointAdd multiplies T coordinates by it on every addition.
    /// </summary>
    private static readonly BigInteger TwoD = Mod(D << 1, P);
    /// <summary>
    /// A square root of -1 mod P: since P ≡ 5 mod 8, 2 is a non-residue and 2^((P-1)/4) squares to
    /// -1. TryDecodePoint uses it when the candidate root squares to -u.
    /// </summary>
    private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) >> 2, P);
    /// <summary>
    /// Exponent (P-5)/8 for the combined inverse-and-square-root step in TryDecodePoint.
    /// </summary>
    private static readonly BigInteger PMinus5Div8 = (P - 5) >> 3;
    /// <summary>
    /// Identity point (0, 1) in extended coordinates; it is the start value for ScalarMul and the
    /// output of failed decodes.
    /// </summary>
    private static readonly ExtPoint Neutral = new(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);
    private static readonly ExtPoint BasePoint = CreateBasePoint();

    /// <summary>
    /// Affine x = X/Z and y = Y/Z, and T = XY/Z holds for every point built here, which PointAdd
    /// relies on.
    /// </summary>
    private readonly record struct ExtPoint(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);

    private static ExtPoint CreateBasePoint()
    {
        // Base point y is 4/5 mod P; x is given as a decimal literal.
        BigInteger y = Mod(4 * ModInverse(5, P), P);
        BigInteger x = BigInteger.Parse(
            "15112221349535400772501151409588531511454012693041857206046113283949847762202",
            CultureInfo.InvariantCulture);
        // With Z = 1, T reduces to x*y.
        return new ExtPoint(x, y, BigInteger.One, Mod(x * y, P));
    }

    private static BigInteger Mod(BigInteger a, BigInteger m)
    {
        // C# % keeps the sign of the dividend, so a negative remainder is shifted up, e.g. Mod(-3,
        // 7): -3 % 7 = -3, then -3 + 7 = 4.
        var result = a % m;
        return result.Sign < 0 ? result + m : result;
    }

    /// <summary>
    /// Inverse by Fermat's little theorem, a^(p-2), valid because p is prime; a ≡ 0 yields 0 rather
    /// than an error.
    /// </summary>
    private static BigInteger ModInverse(BigInteger a, BigInteger p) => BigInteger.ModPow(Mod(a, p), p - 2, p);

    /// <summary>
    /// Adds two extended points with twisted Edwards formulas for a = -1. The same formula accepts
    /// equal inputs, which ScalarMul uses for doubling, and each product is reduced at once to keep
    /// BigInteger sizes bounded.
    /// </summary>
    private static ExtPoint PointAdd(in ExtPoint p1, in ExtPoint p2)
    {
        BigInteger edh = Mod((p1.Y - p1.X) * (p2.Y - p2.X), P);
        BigInteger ehy = Mod((p1.Y + p1.X) * (p2.Y + p2.X), P);
        // f is 2d·T1·T2, the only term carrying the curve constant.
        BigInteger f = Mod(Mod(p1.T * TwoD, P) * p2.T, P);
        BigInteger g = Mod((p1.Z << 1) * p2.Z, P);
        BigInteger e = Mod(ehy - edh, P);
        BigInteger h = Mod(g - f, P);
        BigInteger i = Mod(g + f, P);
        BigInteger j = Mod(ehy + edh, P);
        return new ExtPoint(Mod(e * h, P), Mod(i * j, P), Mod(h * i, P), Mod(e * j, P));
    }

    /// <summary>
    /// Right-to-left double-and-add: each set bit adds the matching power-of-two multiple, e.g.
    /// scalar 5 (binary 101) adds pt and 4pt to give 5pt. Zero or negative scalars return Neutral.
    /// </summary>
    private static ExtPoint ScalarMul(ExtPoint pt, BigInteger scalar)
    {
        ExtPoint current = Neutral;
        ExtPoint temp = pt;
        BigInteger s = scalar;
        while (s.Sign > 0)
        {
            if (!s.IsEven)
            {
                current = PointAdd(current, temp);
            }

            temp = PointAdd(temp, temp);
            s >>= 1;
        }

        return current;
    }

    /// <summary>
    /// Compares by cross-multiplying, so different Z scalings of one affine point count as equal; T
    /// is not compared.
    /// </summary>
    private static bool PointEquals(in ExtPoint p1, in ExtPoint p2)
    {
        return Mod(p1.X * p2.Z - p2.X * p1.Z, P).IsZero &&
               Mod(p1.Y * p2.Z - p2.Y * p1.Z, P).IsZero;
    }

    /// <summary>
    /// Compressed form is affine y as 32 little-endian bytes, with the parity of x in the top bit
    /// of the last byte. That bit is free because y &lt; P &lt; 2^255.
    /// </summary>
    private static byte[] EncodePoint(in ExtPoint pt)
    {
        BigInteger zi = ModInverse(pt.Z, P);
        BigInteger x = Mod(pt.X * zi, P);
        BigInteger y = Mod(pt.Y * zi, P);
        var result = new byte[32];
        var yBytes = y.ToByteArray(isUnsigned: true, isBigEndian: false);
        Buffer.BlockCopy(yBytes, 0, result, 0, Math.Min(32, yBytes.Length));
        if (!x.IsEven)
        {
            result[31] |= 0x80;
        }

        return result;
    }

    /// <summary>
    /// Recovers x from y using x^2 = (y^2 - 1)/(d·y^2 + 1), with u and v as numerator and
    /// denominator. Returns false with Neutral for a wrong length, y ≥ P, or no square root.
    /// </summary>
    private static bool TryDecodePoint(ReadOnlySpan<byte> encoded32, out ExtPoint pt)
    {
        pt = Neutral;
        if (encoded32.Length != 32)
        {
            return false;
        }

        int sign = (encoded32[31] >> 7) & 1;
        Span<byte> temp = stackalloc byte[32];
        encoded32.CopyTo(temp);
        // Clear the sign bit before reading y.
        temp[31] &= 0x7F;
        var y = new BigInteger(temp, isUnsigned: true, isBigEndian: false);
        if (y >= P)
        {
            return false;
        }

        BigInteger c = Mod(y * y, P);
        BigInteger u = Mod(c - BigInteger.One, P);
        BigInteger v = Mod(D * c + BigInteger.One, P);
        BigInteger v3 = Mod(Mod(v * v, P) * v, P);
        BigInteger v7 = Mod(Mod(v3 * v3, P) * v, P);
        BigInteger uv7 = Mod(u * v7, P);
        // Candidate root u·v^3·(u·v^7)^((P-5)/8), which gives a root of u/v or of -u/v without a
        // separate inversion.
        BigInteger p = Mod(Mod(u * v3, P) * BigInteger.ModPow(uv7, PMinus5Div8, P), P);
        BigInteger c2 = Mod(v * Mod(p * p, P), P);

        // If v·p^2 equals u, p is a root; if it equals -u, p·sqrt(-1) is a root; otherwise this y
        // has no curve point.
        if (c2 != u)
        {
            if (c2 == Mod(-u, P))
            {
                p = Mod(p * SqrtM1, P);
            }
            else
            {
                return false;
            }
        }

        // x = 0 has no odd counterpart, so a set sign bit with it is an invalid encoding.
        if (p.IsZero && sign == 1)
        {
            return false;
        }

        // Choose the root whose parity matches the sign bit; P - p flips parity because P is odd.
        if ((p.IsEven ? 0 : 1) != sign)
        {
            p = P - p;
        }

        pt = new ExtPoint(p, y, BigInteger.One, Mod(p * y, P));
        return true;
    }

    /// <summary>
    /// SHA-512 of the seed, clamp the low 32 bytes into the secret scalar, multiply the base point
    /// and encode.
    /// </summary>
    public static byte[] PublicKeyFromSeed(ReadOnlySpan<byte> seed32)
    {
        if (seed32.Length != 32)
        {
            throw new ArgumentException(UpdateCenterText.SeedLengthInvalid, nameof(seed32));
        }

        Span<byte> h = stackalloc byte[64];
        SHA512.HashData(seed32, h);
        // Clamping clears the low three bits so the scalar is a multiple of 8 (a first byte 0xFF
        // becomes 0xF8), clears bit 255 and sets bit 254.
        h[0] &= 248;
        h[31] &= 127;
        h[31] |= 64;
        var scalar = new BigInteger(h[..32], isUnsigned: true, isBigEndian: false);
        ExtPoint a = ScalarMul(BasePoint, scalar);
        return EncodePoint(a);
    }

    /// <summary>
    /// Deterministic: the nonce comes from the upper hash half and the message, so the same seed
    /// and message always give the same 64 bytes R || S.
    /// </summary>
    public static byte[] Sign(ReadOnlySpan<byte> seed32, ReadOnlySpan<byte> message)
    {
        if (seed32.Length != 32)
        {
            throw new ArgumentException(UpdateCenterText.SeedLengthInvalid, nameof(seed32));
        }

        // Hashing and clamping must match PublicKeyFromSeed, or signatures would not verify
        // against its keys.
        Span<byte> h = stackalloc byte[64];
        SHA512.HashData(seed32, h);
        h[0] &= 248;
        h[31] &= 127;
        h[31] |= 64;
        var scalar = new BigInteger(h[..32], isUnsigned: true, isBigEndian: false);
        ExtPoint pt = ScalarMul(BasePoint, scalar);
        var ownPublicKey = EncodePoint(pt);

        var prefix = new byte[32 + message.Length];
        h.Slice(32, 32).CopyTo(prefix);
        message.CopyTo(prefix.AsSpan(32));
        // r = SHA-512(upper 32 hash bytes || message), read little-endian and reduced mod L.
        BigInteger r = new BigInteger(SHA512.HashData(prefix), isUnsigned: true, isBigEndian: false) % L;

        pt = ScalarMul(BasePoint, r);
        var rEnc = EncodePoint(pt);

        var kInput = new byte[64 + message.Length];
        Buffer.BlockCopy(rEnc, 0, kInput, 0, 32);
        Buffer.BlockCopy(ownPublicKey, 0, kInput, 32, 32);
        message.CopyTo(kInput.AsSpan(64));
        // Challenge k = SHA-512(R || A || message) mod L; Verify rebuilds the same input from the
        // signature.
        BigInteger k = new BigInteger(SHA512.HashData(kInput), isUnsigned: true, isBigEndian: false) % L;
        // S = (r + k·a) mod L is below L < 2^253, so it fits in 32 bytes.
        BigInteger s = (r + k * scalar) % L;

        byte[] sBytes = s.ToByteArray(isUnsigned: true, isBigEndian: false);
        var result = new byte[64];
        Buffer.BlockCopy(rEnc, 0, result, 0, 32);
        // Little-endian S fills from the low end; a shorter array leaves trailing zero bytes.
        Buffer.BlockCopy(sBytes, 0, result, 32, Math.Min(32, sBytes.Length));
        return result;
    }

    /// <summary>
    /// Checks 8·S·B = 8·(R + k·A) after rejecting bad lengths, S ≥ L and an undecodable A or R;
    /// multiplying by 8 removes small-order components from both sides.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> publicKey32, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature64)
    {
        if (publicKey32.Length != 32 || signature64.Length != 64)
        {
            return false;
        }

        ReadOnlySpan<byte> rEnc = signature64[..32];
        ReadOnlySpan<byte> sEnc = signature64.Slice(32, 32);
        var s = new BigInteger(sEnc, isUnsigned: true, isBigEndian: false);
        if (s >= L)
        {
            return false;
        }

        if (!TryDecodePoint(publicKey32, out ExtPoint publicPoint))
        {
            return false;
        }

        if (!TryDecodePoint(rEnc, out ExtPoint rPoint))
        {
            return false;
        }

        // The hash uses R and A exactly as received, not re-encoded.
        var kInput = new byte[64 + message.Length];
        rEnc.CopyTo(kInput);
        publicKey32.CopyTo(kInput.AsSpan(32));
        message.CopyTo(kInput.AsSpan(64));
        BigInteger k = new BigInteger(SHA512.HashData(kInput), isUnsigned: true, isBigEndian: false) % L;

        ExtPoint left = ScalarMul(BasePoint, s);
        ExtPoint right = PointAdd(rPoint, ScalarMul(publicPoint, k));
        left = ScalarMul(left, 8);
        right = ScalarMul(right, 8);
        return PointEquals(left, right);
    }

    /// <summary>
    /// Lowercase hex, two characters per byte.
    /// </summary>
    public static string ToHex(ReadOnlySpan<byte> bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>
    /// Null, blank, odd-length or non-hex input returns false with an empty array; surrounding
    /// whitespace is trimmed first.
    /// </summary>
    public static bool TryFromHex(string hex, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(hex))
        {
            return false;
        }

        var normalized = hex.Trim();
        if (normalized.Length % 2 != 0)
        {
            return false;
        }

        try
        {
            // FromHexString throws FormatException on non-hex characters, which the catch turns
            // into false.
            bytes = Convert.FromHexString(normalized);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
