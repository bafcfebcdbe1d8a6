/*
 * Checks the bit layout of a packed edge. Its first ushort holds the signed style in bits 0–3, the
 * width type in bits 4–6, the cap style in bits 7–9 and the miter code from bit 10, and byte 16
 * flags an all-ones colour.
 */
using Xunit;
using static ImpCadCs.IE_TYPES;

namespace ImpCad_CLR.Tests;

/// <summary>
/// How an edge is packed into its native record: the bit fields, the colour flag and the miter code.
/// </summary>
public unsafe class PackingTests
{
    /// <summary>
    /// The limit decodes as 1 + (code − 1) × 20 / 65, so 5.0 codes as 14 and reads back exactly.
    /// 0.5 clamps to code 1, 25 clamps to code 62, and 10.0 is coded as 0.
    /// </summary>
    [Theory]
    [InlineData(0.5, 1, 1.0)]
    [InlineData(25.0, 62, 61 * 20.0 / 65.0 + 1.0)]
    [InlineData(5.0, 14, 5.0)]
    [InlineData(10.0, 0, 10.0)]
    public void MiterLimitIsClampedAndCoded(double limit, int code, double readBack)
    {
        Module1.EdgeRecord edge = new();
        *(ushort*)&edge = 0x3FF;
        Module1.SetMiterLimit(&edge, limit);
        Assert.Equal(code << 10 | 0x3FF, *(ushort*)&edge);
        Assert.Equal(readBack, Module1.GetMiterLimit(&edge), 12);
        Assert.Equal(readBack, global::Module1.GetMiterLimit(&edge), 12);
    }

    [Fact]
    public void EdgeBitsKeepTheStyleSignAndTheColourIsFlagged()
    {
        var edge = new IER_EDGE { m_edgeStyle = -3, m_typWidth = (IER_EDGE.TypWidth)7, m_capStyle = (IER_EDGE.CapStyle)2, m_rgbColor = 0xFFFFFFFF, m_miterLimit = 10 };
        Module1.EdgeRecord native = new();
        Module1.ToNative(&native, edge);
        // −3 keeps its low four bits, 0xD, and reads back sign-extended: 0xD | 7 << 4 | 2 << 7
        // gives 0x17D.
        Assert.Equal(0xD | 7 << 4 | 2 << 7, *(ushort*)&native);
        Assert.Equal(1, *((byte*)&native + 16));
        var back = new IER_EDGE();
        Module1.ToManaged(back, &native, null);
        Assert.Equal((-3, 7, 2, 0xFFFFFFFFu, (IER_EDGE_STYLE)null), (back.m_edgeStyle, (int)back.m_typWidth, (int)back.m_capStyle, back.m_rgbColor, back.m_edgeStyleEx));
    }
}
