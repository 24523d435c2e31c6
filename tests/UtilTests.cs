/*
 * Checks the byte window comparison cmp and the hex converters, including how they handle ranges
 * and null.
 */
using System;
using Util;
using Xunit;

public class UtilTests
{
    [Fact]
    public void CmpComparesAWindowAtAnOffset()
    {
        var first = new byte[] { 9, 1, 2, 3 };

        // cmp with an offset compares count bytes of the first array, starting at that offset,
        // against the second array from its start.
        Assert.True(first.cmp(1, new byte[] { 1, 2, 3 }, 3));
        Assert.False(first.cmp(1, new byte[] { 1, 2, 4 }, 3));
        // A count longer than either array throws instead of returning false.
        Assert.Throws<ArgumentOutOfRangeException>(() => first.cmp(new byte[] { 9, 1 }, 3));
        // Only count bytes are compared, so a longer second array can still match.
        Assert.True(new byte[] { 1, 2 }.cmp(new byte[] { 1, 2, 3 }, 2));
    }

    [Fact]
    public void ConvertersTurnHexIntoBytesAndBack()
    {
        var bytes = Converters.StringToByteArray("0aFF10");

        Assert.Equal(new byte[] { 0x0A, 0xFF, 0x10 }, bytes);
        // Input hex may be in either case, but output is always upper case; null goes to null both
        // ways.
        Assert.Equal("0AFF10", Converters.ByteArrayToString(bytes));
        Assert.Null(Converters.StringToByteArray(null));
        Assert.Null(Converters.ByteArrayToString(null));
    }
}
