/*
 * Computes an MD5 digest of a string's UTF-8 bytes in managed code and returns it as 32 lowercase
 * hex characters. Hex pads the message and runs each 64-byte block through 64 steps using the
 * Shift and Constants tables. It then serializes the four state words with ToBytes.
 */
using System;

namespace TelleNor.Core.Parameters;

/// <summary>Managed MD5 hex digest.</summary>
public static class ManagedMd5
{
    private static readonly int[] Shift =
    {
        7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
        5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
        4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
        6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
    };
    private static readonly uint[] Constants = BuildConstants();

    private static uint[] BuildConstants()
    {
        var values = new uint[64];
        for (var i = 0; i < 64; i++)
            values[i] = (uint)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
        return values;
    }

    /// <summary>
    /// The shift amounts used are 4 to 23, so both shifts stay in range.
    /// </summary>
    private static uint Rotate(uint value, int n) => (value << n) | (value >> (32 - n));

    public static string Hex(string text)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        ulong bits = (ulong)bytes.Length * 8UL;
        // Padding leaves room for the 0x80 marker and an 8-byte bit length: 55 bytes fit in one
        // 64-byte block, while 56 need 128.
        var length = checked(((bytes.Length + 8) / 64 + 1) * 64);
        var data = new byte[length];
        Buffer.BlockCopy(bytes, 0, data, 0, bytes.Length);
        data[bytes.Length] = 0x80;
        // The bit length is written low byte first in the last 8 bytes.
        for (var i = 0; i < 8; i++) data[length - 8 + i] = (byte)(bits >> (8 * i));
        uint a0 = 0x67452301, b0 = 0xefcdab89, c0 = 0x98badcfe, d0 = 0x10325476;
        for (var offset = 0; offset < data.Length; offset += 64)
        {
            var a = a0; var b = b0; var c = c0; var d = d0;
            var words = new uint[16];
            for (var i = 0; i < 16; i++) words[i] = BitConverter.ToUInt32(data, offset + i * 4);
            for (var i = 0; i < 64; i++)
            {
                uint f; int k;
                // Each 16-step round uses its own mixing function and its own message-word order.
                if (i < 16) { f = (b & c) | (~b & d); k = i; }
                else if (i < 32) { f = (d & b) | (~d & c); k = (5 * i + 1) % 16; }
                else if (i < 48) { f = b ^ c ^ d; k = (3 * i + 5) % 16; }
                else { f = c ^ (b | ~d); k = 7 * i % 16; }
                var temp = d;
                d = c;
                c = b;
                b += Rotate(a + f + Constants[i] + words[k], Shift[i]);
                a = temp;
            }
            a0 += a; b0 += b; c0 += c; d0 += d;
        }
        // ToBytes emits each state word low byte first before hex encoding.
        return BitConverter.ToString(ToBytes(a0, b0, c0, d0)).Replace("-", "").ToLowerInvariant();
    }

    private static byte[] ToBytes(params uint[] words)
    {
        var result = new byte[words.Length * 4];
        for (var w = 0; w < words.Length; w++)
            for (var b = 0; b < 4; b++) result[w * 4 + b] = (byte)(words[w] >> (8 * b));
        return result;
    }
}
