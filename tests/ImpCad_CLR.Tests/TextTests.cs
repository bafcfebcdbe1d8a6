/*
 * Checks conversion between code-page 1250 bytes and strings. FromAnsi and ToManagedString read
 * text, ToNative writes a TextField, and GetWideLength and ConvertToWide size and fill a wide
 * buffer, throwing on bad lengths or bytes.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace ImpCad_CLR.Tests;

/// <summary>
/// ANSI (code page 1250 here) to string and back, and the conversion's error branches.
/// </summary>
public unsafe class TextTests
{
    // "Zażółć" in code page 1250.
    private static readonly byte[] Ansi = { 0x5A, 0x61, 0xBF, 0xF3, 0xB3, 0xE6, 0 };

    [Fact]
    public void PolishTextConvertsBothWays()
    {
        fixed (byte* ansi = Ansi)
        {
            // The length counts bytes without the terminator, so 0 gives an empty string.
            Assert.Equal("Zażółć", Module1.FromAnsi((sbyte*)ansi, 6u));
            Assert.Equal("", Module1.FromAnsi((sbyte*)ansi, 0u));
        }
        Module1.TextField field = new();
        Module1.ToNative(&field, "Zażółć");
        var written = new byte[7];
        Marshal.Copy((IntPtr)(&field), written, 0, 7);
        Assert.Equal(Ansi, written);
        // A field that already holds text keeps it, so writing "inny" afterwards leaves "Zażółć".
        Module1.ToNative(&field, "inny");
        Assert.Equal("Zażółć", Module1.ToManagedString(&field));
    }

    [Fact]
    public void GetWideLengthRejectsOversizedAndUnconvertibleText()
    {
        sbyte* text = stackalloc sbyte[] { 0x41, -127 };
        // One byte gives 2, room for the character and the terminator that ConvertToWide needs.
        // 0x80000000, one past int.MaxValue, is out of range, and the second byte fails
        // conversion.
        Assert.Equal(2u, Module1.GetWideLength(text, 1u));
        Assert.Throws<ArgumentOutOfRangeException>(() => Module1.GetWideLength(text, 0x80000000u));
        Assert.Throws<ArgumentException>(() => Module1.GetWideLength(text, 2u));
    }

    [Fact]
    public void ConvertToWideNeedsRoomForTheTerminator()
    {
        sbyte* text = stackalloc sbyte[] { 0x41, 0x42 };
        char* wide = stackalloc char[3];
        Module1.ConvertToWide(wide, 3u, text, 2u);
        Assert.Equal("AB", new string(wide));
        // With capacity 1 and no input only the terminator is written; capacity 2 for two
        // characters leaves no room for it and throws.
        Module1.ConvertToWide(wide, 1u, text, 0u);
        Assert.Equal(0, wide[0]);
        Assert.Throws<ArgumentException>(() => Module1.ConvertToWide(wide, 2u, text, 2u));
        Assert.Throws<ArgumentOutOfRangeException>(() => Module1.ConvertToWide(wide, 0x80000000u, text, 2u));
    }

}
