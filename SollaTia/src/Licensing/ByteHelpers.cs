/*
 * Joins byte arrays end to end into one new array, sized from their summed lengths, then filled by
 * copying each input at a running offset.
 */
using System;
using System.Linq;

namespace SollaTia.Licensing;

internal static class ByteHelpers
{
    public static byte[] ByteConcat(params byte[][] arrays)
    {
        return ByteConcatCore(arrays);
    }

    private static byte[] ByteConcatCore(byte[][] arrays)
    {
        var result = new byte[arrays.Sum(a => a.Length)];
        var offset = 0;
        foreach (var array in arrays)
        {
            Buffer.BlockCopy(array, 0, result, offset, array.Length);
            // Example: inputs of lengths 3 and 2 are copied at offsets 0 and 3, filling a result
            // of length 5.
            offset += array.Length;
        }
        return result;
    }
}
