/*
 * Packs each element kind with its Fill*Token into a TokenData record, reads it back with the
 * matching ToManaged and compares the two field by field. Each test also checks the kind code in
 * the header and that the block reported through references is the head of ReferenceList. The
 * header is a 4-byte native allocation and the record is a struct field pinned with fixed; data =
 * new() clears it before a second kind is packed into it. Dispose runs after each test and frees
 * what the packing allocated, then the header.
 */
using ImpCadCs;
using System;
using System.Collections.Generic;
using Xunit;
using static ImpCadCs.IE_TYPES;

namespace ImpCad_CLR.Tests;

/// <summary>
/// Each kind packed by its Fill*Token comes back whole through its ToManaged reader.
/// </summary>
public unsafe class RecordTests : IDisposable
{
    private static readonly IER_EDGE_STYLE Dashed = new() { m_identStylu = 9, m_lSegment = new[] { 2.0, 1.5 } };
    /// <summary>
    /// Edge readers look styles up here by ident; Fields.AssertSame then compares the style they
    /// find field by field with Dashed.
    /// </summary>
    private static readonly Dictionary<int, IER_EDGE_STYLE> Styles = new() { [9] = Dashed };

    /// <summary>
    /// Only the kind code, an int, is read from the header, so four bytes suffice.
    /// </summary>
    private readonly Module1.TokenHeader* header = (Module1.TokenHeader*)System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
    private Module1.TokenData data;
    /// <summary>
    /// Fill*Token sets this, through a pointer to the field, to the block it linked for the
    /// element.
    /// </summary>
    private Module1.ReferenceBlock* references;

    public void Dispose()
    {
        Module1.FreeAllocations();
        System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)header);
    }

    /// <summary>
    /// Every edge field has a non-default value, so a dropped field fails the compare. Miter 5.0
    /// codes as 14 and reads back exactly, and −2, 5 and 3 fit their signed 4-bit and 3-bit fields.
    /// </summary>
    private static IER_EDGE Edge() => new()
    {
        m_dblWidth = 0.35, m_miterLimit = 5.0, m_edgeStyle = -2, m_typWidth = (IER_EDGE.TypWidth)5,
        m_capStyle = (IER_EDGE.CapStyle)3, m_rgbColor = 0xFF00AA, m_edgeStyleEx = Dashed,
    };

    private void AssertKindAndBlock(int kind)
    {
        Assert.Equal(kind, *(int*)header);
        Assert.True(references != null && references == Module1.ReferenceList);
    }

    [Fact]
    public void ProjectRoundTrip()
    {
        var project = new IER_PROJECT
        {
            m_szName = "Rzut parteru", m_szAcadVer = "AC1015", m_szCodePage = "ANSI_1250", m_szCLayer = "0",
            m_szDrawingUnit = "mm", m_rgbBackColor = 0x102030,
        };
        // One coordinate is set in each of four different points, so a point copied into the wrong
        // place is caught.
        project.m_nExtMax.x = 100; project.m_nLimMin.y = -5; project.m_nUCSYDir.y = 1; project.m_rogWidoku2.x = 42;
        fixed (Module1.TokenData* d = &data)
        {
            // The project record is packed without a reference block.
            Module1.FillProjectToken(header, d, new IER_TOKEN { elemProject = project });
            var back = new IER_PROJECT();
            Module1.ToManaged(back, (Module1.ProjectRecord*)d);
            Assert.Equal(3, *(int*)header);
            Fields.AssertSame(project, back);
        }
    }

    [Fact]
    public void LayerAndGroupRoundTrip()
    {
        var layer = new IER_LAYER { m_nIdent = 7, m_szName = "Ściany", flags = 3, colorNumber = 5, noplot = 1, m_bNieprzezroczysta = true };
        var group = new IER_GROUP { m_nIdent = 8, m_nIdLayer = 7, m_nIdGroup = 2, m_szName = "Okna" };
        fixed (Module1.TokenData* d = &data)
        fixed (Module1.ReferenceBlock** r = &references)
        {
            Module1.FillLayerToken(header, d, new IER_TOKEN { elemLayer = layer }, r);
            var backLayer = new IER_LAYER();
            Module1.ToManaged(backLayer, (Module1.LayerRecord*)d);
            AssertKindAndBlock(4);
            Fields.AssertSame(layer, backLayer);

            // Clears what the layer left before the group is packed into the same storage.
            data = new();
            Module1.FillGroupToken(header, d, new IER_TOKEN { elemGroup = group }, r);
            var backGroup = new IER_GROUP();
            Module1.ToManaged(backGroup, (Module1.GroupRecord*)d);
            AssertKindAndBlock(5);
            Fields.AssertSame(group, backGroup);
        }
    }

    [Fact]
    public void EllipseAndArcRoundTrip()
    {
        var ellipse = new IER_ELLIPSE
        {
            m_nIdent = 11, m_nIdLayer = 1, m_nIdGroup = 2, m_nIdFill = 3, m_szName = "Elipsa", m_Edge = Edge(),
            m_dHeight = 1.5, m_angleStart = 0.25, m_angleEnd = 3.0, m_zAxis = new IER_POINT3D(0, 0, -1),
        };
        ellipse.m_ptC.x = 4; ellipse.m_ptStart.y = 5; ellipse.m_ptEnd.x = 6;
        // No axis is set here, so the arc's read-back axis must stay null.
        var arc = new IER_ARC { m_nIdent = 12, m_szName = "Łuk", m_Edge = Edge(), m_bClosedByChord = 1, m_dHeight = 2 };
        arc.m_ptC.y = 7; arc.m_ptBeg.x = 8; arc.m_ptEnd.y = 9;
        fixed (Module1.TokenData* d = &data)
        fixed (Module1.ReferenceBlock** r = &references)
        {
            Module1.FillEllipseToken(header, d, new IER_TOKEN { elemEllipse = ellipse }, r);
            var backEllipse = new IER_ELLIPSE();
            Module1.ToManaged(backEllipse, (Module1.EllipseRecord*)d, Styles);
            AssertKindAndBlock(10);
            // The int at byte 376 of the ellipse record equals slot 16 (byte 64), the slot where
            // the line test finds its axis pointer.
            Assert.Equal(*(int*)((byte*)d + 376), *(int*)((byte*)references + 64));
            Fields.AssertSame(ellipse, backEllipse);

            data = new();
            Module1.FillArcToken(header, d, new IER_TOKEN { elemArc = arc }, r);
            var backArc = new IER_ARC();
            Module1.ToManaged(backArc, (Module1.ArcRecord*)d, Styles);
            AssertKindAndBlock(12);
            Fields.AssertSame(arc, backArc);
        }
    }

    [Fact]
    public void TextRoundTrip()
    {
        var text = new IER_TEXT
        {
            m_nIdent = 20, m_nIdLayer = 1, m_nIdGroup = 2, m_nIdFill = 3, m_szName = "Opis", m_nMultiline = (IER_TEXT.MultiLine)1,
            m_nHorzAlignment = 2, m_nVertAlignment = 1,
            m_pText = new[]
            {
                new IER_TEXT_L { m_pText = "Zażółć gęślą", m_bNewLine = 1 },
                new IER_TEXT_L { m_pText = "jaźń", m_Font = new IER_FONT { m_szFontName = "Times" } },
            },
        };
        // The first run sets several font fields and the second only the face name, so default
        // values are compared too.
        text.m_pText[0].m_Font = new IER_FONT { m_dFontHeight = 2.5, m_szFontName = "Arial", m_nCharSet = 238, m_rgbColor = 0xFF, m_bBold = 1, m_dFontWidthFactor = 0.8 };
        text.m_pText[1].m_ptEnd.x = 12;
        fixed (Module1.TokenData* d = &data)
        fixed (Module1.ReferenceBlock** r = &references)
        {
            Module1.FillTextToken(header, d, new IER_TOKEN { elemText = text }, r);
            var back = new IER_TEXT();
            Module1.ToManaged(back, (Module1.TextRecord*)d);
            AssertKindAndBlock(15);
            // The record's int at byte 276 is kept in slot 7 (byte 28), and slot 8 holds 2,
            // matching the two text lines.
            Assert.Equal(*(int*)((byte*)d + 276), *(int*)((byte*)references + 28));
            Assert.Equal(2, *(int*)((byte*)references + 32));
            Fields.AssertSame(text, back);
        }
    }

    [Fact]
    public void FillRoundTrip()
    {
        // Each field gets a distinct value (offsets 1, 2 and 3, for instance), so swapped fields
        // show; the two hatch lines differ in angle and end point.
        var fill = new IER_FILL
        {
            m_nIdent = 30, m_nIdLayer = 4, m_nIdGroup = 5, m_szName = "Kreskowanie", m_szStyle = "ANSI31", m_rgbColor = 0x00FF00,
            m_fillType = IER_FILLTYPE.IE_FT_HORIZONTAL_CROSS, m_dGlobAngle = 0.5, m_dScale = 2.5, m_bJoined = 1,
            m_nieDopasowujKoloruDoTla = true, m_przezroczystosc = 40, m_nIdentImage = 6,
            m_pLines = new[] { new IER_FILL_L { m_dAngle = 0.75, m_Edge = Edge() }, new IER_FILL_L { m_Edge = Edge() } },
            m_pObject = new IER_FILL_O { m_nIdent = 3, m_szName = "Cegła", m_OffsX = 1, m_OffsY = 2, m_OffsX2 = 3 },
        };
        fill.m_pLines[1].m_ptEnd.y = 9;
        fixed (Module1.TokenData* d = &data)
        fixed (Module1.ReferenceBlock** r = &references)
        {
            Module1.FillFillToken(header, d, new IER_TOKEN { elemFill = fill }, r);
            var back = new IER_FILL();
            Module1.ToManaged(back, (Module1.FillRecord*)d, Styles);
            AssertKindAndBlock(17);
            // Byte 580 of the fill record matches slot 11 (byte 44).
            Assert.Equal(*(int*)((byte*)d + 580), *(int*)((byte*)references + 44));
            Fields.AssertSame(fill, back);
        }
    }

    [Fact]
    public void EdgeStyleRoundTrip()
    {
        // A negative segment is included so that signs must survive the round trip.
        var style = new IER_EDGE_STYLE { m_identStylu = 4, m_lSegment = new[] { 5.0, -2.0, 0.5 }, m_typDlug = (IER_EDGE.TypWidth)2 };
        fixed (Module1.TokenData* d = &data)
        fixed (Module1.ReferenceBlock** r = &references)
        {
            Module1.FillEdgeStyleToken(header, d, new IER_TOKEN { elemEdgeStyle = style }, r);
            var back = new IER_EDGE_STYLE();
            Module1.ToManaged(back, (Module1.EdgeStyleRecord*)d);
            AssertKindAndBlock(24);
            // Byte 16 of the style record matches slot 1 (byte 4).
            Assert.Equal(*(int*)((byte*)d + 16), *(int*)((byte*)references + 4));
            Fields.AssertSame(style, back);
        }
    }

    [Fact]
    public void LineIsWrittenInTheHostLayout()
    {
        var line = new IER_LINE
        {
            m_nIdent = 40, m_nIdLayer = 1, m_nIdGroup = 2, m_nIdFill = 3, m_szName = "Oś", m_Edge = Edge(),
            m_pNextPt = new[] { new IER_POINT(1, 2), new IER_POINT(3, 4) }, m_pBulge = new[] { 0.5 },
            m_bClosed = 1, m_dHeight = 2.75, m_zAxis = new IER_POINT3D(1, 0, 0),
        };
        line.m_ptBeg.x = 10; line.m_ptEnd.y = 20;
        fixed (Module1.TokenData* d = &data)
        fixed (Module1.ReferenceBlock** r = &references)
        {
            // Packing as a dimension line writes kind 8; the line packed next into the same header
            // overwrites it with 6.
            Module1.FillDimLineToken(header, d, new IER_TOKEN { elemLine = line }, r);
            Assert.Equal(8, *(int*)header);
            Module1.FillLineToken(header, d, new IER_TOKEN { elemLine = line }, r);
            AssertKindAndBlock(6);
            // Reads the record at fixed offsets; pointers take four bytes here, as the fields at
            // 340, 344 and 348 show.
            byte* p = (byte*)d;
            // Ident, layer, group and fill ids, in that order, from byte 4.
            Assert.Equal(new[] { 40, 1, 2, 3 }, new[] { *(int*)(p + 4), *(int*)(p + 8), *(int*)(p + 12), *(int*)(p + 16) });
            // The name field spans 260 bytes, from 20 to 280, ahead of the edge record.
            Assert.Equal("Oś", Module1.ToManagedString((Module1.TextField*)(p + 20)));
            var edge = new IER_EDGE();
            Module1.ToManaged(edge, (Module1.EdgeRecord*)(p + 280), Styles);
            Fields.AssertSame(Edge(), edge);
            // Begin x and y, then end x and y: 10, 0, 0, 20.
            Assert.Equal(new[] { 10.0, 0, 0, 20 }, new[] { *(double*)(p + 304), *(double*)(p + 312), *(double*)(p + 320), *(double*)(p + 328) });
            // 2 is the number of next points; the pointer at 340 holds them flattened as x, y
            // pairs.
            Assert.Equal(2, *(int*)(p + 336));
            double* next = *(double**)(p + 340);
            Assert.Equal(new[] { 1.0, 2, 3, 4 }, new[] { next[0], next[1], next[2], next[3] });
            Assert.Equal(0.5, (*(double**)(p + 344))[0]);
            Assert.Equal(1, *(int*)(p + 348));
            Assert.Equal(2.75, *(double*)(p + 352));
            Fields.AssertSame(line.m_zAxis, Module1.ToManagedAxis(*(Module1.Point3DRecord**)(p + 360)));
            // The next-point, bulge and axis pointers are the ones kept in slots 0, 1 and 16 of
            // the block.
            Assert.Equal(new[] { *(int*)(p + 340), *(int*)(p + 344), *(int*)(p + 360) },
                new[] { *(int*)references, *(int*)((byte*)references + 4), *(int*)((byte*)references + 64) });
        }
    }
}
