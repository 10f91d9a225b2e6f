/*
 * Checks an ECDSA signature by first rejecting malformed sizes, off-curve keys and r or s outside
 * 1..N-1, then hashing the data, computing e/s·G + r/s·Q and comparing that point's x mod N with
 * r. Points are affine Point2 values with null as infinity; Add covers chord, tangent and inverse
 * cases, and Mul builds scalar multiples from Add.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace BrinoNo.Launcher
{
    // ECDSA P-256 verify in managed code, using only BigInteger arithmetic.
    //
    // Standard ECDSA verification on NIST P-256. Input: raw IEEE-P1363 signature r||s, message
    // hash = SHA-256, public key as raw X||Y.
    internal static class P256Verifier
    {
        // NIST P-256 domain parameters.
        private static readonly BigInteger P = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
        /// <summary>
        /// P - 3 is -3 mod P, the curve's a coefficient.
        /// </summary>
        private static readonly BigInteger A = P - 3;
        private static readonly BigInteger B = Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
        private static readonly BigInteger N = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
        private static readonly BigInteger Gx = Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296");
        private static readonly BigInteger Gy = Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5");

        /// <summary>
        /// The leading "0" stops a top hex digit of 8 or more from being read as a sign: "FF"
        /// parses as -1, "0FF" as 255.
        /// </summary>
        private static BigInteger Hex(string h) => BigInteger.Parse("0" + h, System.Globalization.NumberStyles.HexNumber);

        // Little-endian (System.Numerics.BigInteger convention) from a big-endian byte run.
        private static BigInteger Num(byte[] be, int offset, int count)
        {
            var le = new byte[count + 1]; // +1 byte so a high-bit value still parses as non-negative
            // Bytes are reversed: big-endian 01 02 becomes 02 01 00, which reads as 513.
            for (int i = 0; i < count; i++) le[i] = be[offset + count - 1 - i];
            return new BigInteger(le);
        }

        /// <summary>
        /// C# % keeps the dividend's sign, so -5 % 7 is -5 and adding m gives 2.
        /// </summary>
        private static BigInteger Mod(BigInteger x, BigInteger m) { x %= m; return x.Sign < 0 ? x + m : x; }
        /// <summary>
        /// Fermat's inverse, valid because P and N are prime; an input of 0 mod m yields 0 rather
        /// than an error.
        /// </summary>
        private static BigInteger Inv(BigInteger x, BigInteger m) => BigInteger.ModPow(Mod(x, m), m - 2, m);

        // Affine point addition on y^2 = x^3 + a*x + b mod p. Null = the point at infinity.
        private sealed class Point2 { public readonly BigInteger X, Y; public Point2(BigInteger x, BigInteger y) { X = x; Y = y; } }
        private static Point2 Add(Point2 p, Point2 q)
        {
            if (p == null) return q;
            if (q == null) return p;
            BigInteger s;
            if (p.X == q.X)
            {
                // Equal X with Y summing to zero means q is -p, or a doubling with Y = 0;
                // returning infinity keeps the tangent branch from inverting zero.
                if (Mod(p.Y + q.Y, P).IsZero) return null;
                s = Mod((3 * p.X * p.X + A) * Inv(2 * p.Y, P), P); // tangent
            }
            else s = Mod((q.Y - p.Y) * Inv(q.X - p.X, P), P);      // chord
            var x = Mod(s * s - p.X - q.X, P);
            return new Point2(x, Mod(s * (p.X - x) - p.Y, P));
        }

        // Double-and-add scalar multiplication.
        private static Point2 Mul(BigInteger k, Point2 p)
        {
            Point2 r = null;
            // The loop covers at least every bit of k, with a leading zero bit that only doubles
            // null; for k = 5, bits 2..0 are 101, giving P, then 2P, then 4P + P = 5P.
            for (int i = (int)Math.Ceiling(BigInteger.Log(k + 1, 2)) + 1; i >= 0; i--)
            {
                r = Add(r, r);
                if (!((k >> i) & 1).IsZero) r = Add(r, p);
            }
            return r;
        }

        // data: raw bytes the signature covers (hashed here with SHA-256). sig: raw r||s (64 bytes,
        // IEEE P1363). qx/qy: public key coordinates, 32 bytes each. Returns true only for a
        // cryptographically valid signature; any malformed input simply returns false.
        public static bool Verify(byte[] data, byte[] sig, byte[] qx, byte[] qy)
        {
            if (data == null || sig == null || sig.Length != 64 || qx == null || qy == null ||
                qx.Length != 32 || qy.Length != 32) return false;

            // Public key validation: on-curve check.
            var pk = new Point2(Num(qx, 0, 32), Num(qy, 0, 32));
            // Coordinates must be below P and satisfy the curve equation.
            if (pk.X >= P || pk.Y >= P || Mod(pk.Y * pk.Y - (pk.X * pk.X * pk.X + A * pk.X + B), P) != 0) return false;

            var r = Num(sig, 0, 32);
            var s = Num(sig, 32, 32);
            if (r.Sign <= 0 || r >= N || s.Sign <= 0 || s >= N) return false;

            byte[] hash;
            using (var sha = new SHA256Managed()) hash = sha.ComputeHash(data);
            // The hash is read as a big-endian integer; it has the same 256-bit width as N, so no
            // truncation is needed.
            var e = Num(hash, 0, 32);

            var w = Inv(s, N);
            var p1 = Add(Mul(Mod(e * w, N), new Point2(Gx, Gy)), Mul(Mod(r * w, N), pk));
            // A result at infinity fails; otherwise its x mod N must equal r.
            return p1 != null && Mod(p1.X, N) == r;
        }
    }
}
