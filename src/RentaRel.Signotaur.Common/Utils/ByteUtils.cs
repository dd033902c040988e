using System;
using System.Collections.Generic;
using System.Linq;

namespace RentaRel.Signotaur.Common.Utils;

public class ByteUtils
{
    /// <summary>
    /// Returns the unsigned big-endian magnitude as a minimal DER INTEGER body. For example 00 00
    /// 80 becomes 00 80.
    /// </summary>
    public static ReadOnlySpan<byte> ToPositiveInteger(ReadOnlySpan<byte> data)
    {
        // empty => zero, represent as 0x00
        if (data.Length == 0)
            return new byte[] { 0x0 };

        int i = 0;
        // Skips the leading zero bytes.
        for (; i < data.Length && data[i] == 0; i++) ;
        
            // 0x00 followed by nothing => zero, represent as 0x00
            if (i == data.Length)
                return new byte[] { 0x00 };

            var digits = data.Slice(i);

            // Prepend a 00 byte if highest bit is set
            if ((digits[0] & 0x80) != 0)
            {
                byte[] result = new byte[digits.Length + 1];
                result[0] = 0x00;
                digits.CopyTo(result.AsSpan(1));
                return result;
            }
            else
            {
                // This is a slice of the caller's data, not a copy.
                return digits;
            }
       
    
    }

    public static byte[] Concat(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        var result = new byte[a.Length + b.Length];

        a.CopyTo(result);
        b.CopyTo(result.AsSpan(a.Length));
        return result;
    }

    public static byte[] Concat(params byte[][] parts)
    {
        int total = 0;
        foreach (var p in parts) total += p.Length;
        var output = new byte[total];
        int offset = 0;
        foreach (var p in parts)
        {
            Buffer.BlockCopy(p, 0, output, offset, p.Length);
            offset += p.Length;
        }
        return output;
    }

    public static byte[] Repeat(byte[] block, int times)
    {
        // block.Length * times is not checked and can overflow; a negative times throws.
        var output = new byte[block.Length * times];
        for (int i = 0; i < times; i++)
            Buffer.BlockCopy(block, 0, output, i * block.Length, block.Length);
        return output;

    }

    /// <summary>
    /// Converts the specified byte array in reverse order to a hexadecimal string.
    /// </summary>
    /// <param name="array">This is the byte array to convert to a hexadecimal string, can be null.</param>
    /// <param name="start">Zero-based element to start from.</param>
    /// <param name="end">Zero-based element after last.</param>
    /// <returns>
    /// Returns the hexadecimal representation (without the 0x prefix) of the specified
    /// byte array. Returns null if the specified byte array is null.
    /// </returns>
    public static string? BytesToHexString(byte[]? array, int start, int end)
    {
        // end is exclusive. For example, start 0 and end 2 over {01,02} gives "0201" in reverse
        // order.
        if (array == null) return null;
        int length = end - start;
        // The buffer is on the stack, so a very large range could exhaust it.
        Span<byte> reversed = stackalloc byte[length];
        array.AsSpan().Slice(start, length).CopyTo(reversed);
        reversed.Reverse();
        return Convert.ToHexString(reversed);
    }
}
