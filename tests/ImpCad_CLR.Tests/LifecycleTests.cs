/*
 * Drives the receiver as the import engine would. StartReceiver registers a host callback and
 * makes the receiver current, each OdbierzToken packs one element and calls the host with the
 * header and the record, and ReleaseReceiver clears the current receiver and leaves ReferenceList
 * null. The hosts are managed delegates turned into native function pointers, and GC.KeepAlive
 * holds each delegate until its last use. Reference blocks form a list headed by
 * Module1.ReferenceList: each block holds 18 four-byte slots, and the link to the next block sits
 * at byte 72.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;
using static ImpCadCs.IE_TYPES;

namespace ImpCad_CLR.Tests;

/// <summary>
/// The receiver's life: started with the host's callback, each record handed over, reference
/// blocks cleared when made, linked for every element and all freed at the end.
/// </summary>
public unsafe class LifecycleTests
{
    /// <summary>
    /// Declared Cdecl so that the function pointer made from it can be called as a native cdecl
    /// callback; the first int behind the header pointer is the element's kind code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void HostCallback(Module1.TokenHeader* token, Module1.TokenData* data);

    /// <summary>
    /// The callbacks fill this list; xUnit builds a new instance for each test, so every test
    /// starts with it empty.
    /// </summary>
    private readonly List<string> received = new();

    [Fact]
    public void ReceiverHandsEachRecordToTheHostUntilReleased()
    {
        HostCallback host = (token, data) =>
        {
            var layer = new IER_LAYER();
            Module1.ToManaged(layer, (Module1.LayerRecord*)data);
            received.Add($"{*(int*)token} {layer.m_nIdent} {layer.m_szName}");
        };
        var started = Module1.StartReceiver(Marshal.GetFunctionPointerForDelegate(host));
        Assert.Same(started, Module1.ReceiverHolder.Receiver);
        started.OdbierzToken(new IER_TOKEN { elemLayer = new IER_LAYER { m_nIdent = 3, m_szName = "Ściany" } }, IER_TOKEN_TYPE.IE_TT_LAYER);
        started.OdbierzToken(new IER_TOKEN { elemLayer = new IER_LAYER { m_nIdent = 4, m_szName = "Okna" } }, IER_TOKEN_TYPE.IE_TT_LAYER);
        Assert.Equal(new[] { "4 3 Ściany", "4 4 Okna" }, received);
        // Pointers cannot be boxed to object, so null checks on ReferenceList go through
        // Assert.True.
        Assert.True(Module1.ReferenceList != null);
        Module1.ReleaseReceiver();
        // Without this the delegate could be collected while the native pointer made from it is
        // still in use, up to the release above.
        GC.KeepAlive(host);
        Assert.Null(Module1.ReceiverHolder.Receiver);
        Assert.True(Module1.ReferenceList == null);
    }

    [Fact]
    public void ClearReferencesZeroesEverySlot()
    {
        // 19 ints are the 18 slots plus one more, which shows that clearing stops at byte 72,
        // where the link to the next block sits.
        int* block = stackalloc int[19];
        for (int i = 0; i < 19; i++)
        {
            block[i] = -1;
        }
        Module1.ClearReferences((Module1.ReferenceBlock*)block, false);
        for (int i = 0; i < 18; i++)
        {
            Assert.Equal(0, block[i]);
        }
        Assert.Equal(-1, block[18]);
    }

    [Fact]
    public void EveryElementKindIsPackedAndFreedWithItsBlock()
    {
        double[] values = { 1, 2, 3 };
        var tokens = new (IER_TOKEN_TYPE, IER_TOKEN)[]
        {
            (IER_TOKEN_TYPE.IE_TT_POSTEP, new IER_TOKEN { elemPostep = new IER_POSTEP { m_postep = 0.5 } }),
            (IER_TOKEN_TYPE.IE_TT_PROJECT, new IER_TOKEN { elemProject = new IER_PROJECT { m_szName = "Projekt" } }),
            (IER_TOKEN_TYPE.IE_TT_LAYER, new IER_TOKEN { elemLayer = new IER_LAYER { m_szName = "0" } }),
            (IER_TOKEN_TYPE.IE_TT_GROUP, new IER_TOKEN { elemGroup = new IER_GROUP() }),
            (IER_TOKEN_TYPE.IE_TT_LINE, new IER_TOKEN { elemLine = new IER_LINE { m_pNextPt = new[] { new IER_POINT(1, 1) }, m_pBulge = values, m_zAxis = new IER_POINT3D(1, 0, 0) } }),
            (IER_TOKEN_TYPE.IE_TT_DIM_LINE, new IER_TOKEN { elemLine = new IER_LINE() }),
            (IER_TOKEN_TYPE.IE_TT_MLINE, new IER_TOKEN { elemMLine = new IER_MLINE { m_pVertices = values, m_pSegments = values, m_pElements = values } }),
            (IER_TOKEN_TYPE.IE_TT_ELLIPSE, new IER_TOKEN { elemEllipse = new IER_ELLIPSE { m_zAxis = new IER_POINT3D(0, 1, 0) } }),
            (IER_TOKEN_TYPE.IE_TT_ARC, new IER_TOKEN { elemArc = new IER_ARC() }),
            (IER_TOKEN_TYPE.IE_TT_SPLINE, new IER_TOKEN { elemSpline = new IER_SPLINE { m_pControlPoints = values, m_pKnots = values, m_zAxis = new IER_POINT3D(0, 0, 2) } }),
            (IER_TOKEN_TYPE.IE_TT_TEXT, new IER_TOKEN { elemText = new IER_TEXT { m_pText = new[] { new IER_TEXT_L { m_pText = "Tekst" } } } }),
            (IER_TOKEN_TYPE.IE_TT_DIM, new IER_TOKEN { elemDim = new IER_DIM { m_pPoints = values } }),
            (IER_TOKEN_TYPE.IE_TT_FILL, new IER_TOKEN { elemFill = new IER_FILL { m_pLines = new[] { new IER_FILL_L() }, m_pObject = new IER_FILL_O() } }),
            (IER_TOKEN_TYPE.IE_TT_XLINE, new IER_TOKEN { elemXLine = new IER_XLINE() }),
            (IER_TOKEN_TYPE.IE_TT_XPOINT, new IER_TOKEN { elemXPoint = new IER_XPOINT() }),
            (IER_TOKEN_TYPE.IE_TT_EDGE_MULTI, new IER_TOKEN { elemMultiEdge = new IER_MULTI_EDGE { m_pEdges = values, m_pPoints = values, m_pWidths = values } }),
            (IER_TOKEN_TYPE.IE_TT_IMAGE, new IER_TOKEN { elemImage = new IER_IMAGE { m_pData = values } }),
            (IER_TOKEN_TYPE.IE_TT_EDGE, new IER_TOKEN { elemEdgeStyle = new IER_EDGE_STYLE { m_lSegment = values } }),
            (IER_TOKEN_TYPE.IE_TT_INSERT, new IER_TOKEN { elemInsert = new IER_INSERT { m_pAttributes = values } }),
        };
        HostCallback host = (token, data) => received.Add((*(int*)token).ToString());
        var receiver = Module1.StartReceiver(Marshal.GetFunctionPointerForDelegate(host));
        foreach (var (type, token) in tokens)
        {
            receiver.OdbierzToken(token, type);
        }
        GC.KeepAlive(host);
        // Kind codes come in token order but do not follow the enum order: IE_TT_DIM_LINE gives 8
        // while the later IE_TT_MLINE gives 7, and the codes skip 9, 11, 14, 20 and 22.
        Assert.Equal("2 3 4 5 6 8 7 10 12 13 15 16 17 18 19 21 23 24 25", string.Join(" ", received));
        int blocks = 0;
        int filledSlots = 0;
        // Walks the list from its head and takes each next block from the pointer at byte 72.
        for (var block = Module1.ReferenceList; block != null; block = *(Module1.ReferenceBlock**)((byte*)block + 72))
        {
            blocks++;
            for (int i = 0; i < 18; i++)
            {
                filledSlots += ((int*)block)[i] != 0 ? 1 : 0;
            }
        }
        // 19 tokens give 17 blocks, so two of the kinds link none; the project record, for one, is
        // packed without a reference block.
        Assert.Equal(17, blocks);
        // Only slots that received an array or an axis are non-zero: the line alone fills three
        // (points, bulges, axis) and the empty dimension line fills none, for 21 over all tokens.
        Assert.Equal(21, filledSlots);
        Module1.ReleaseReceiver();
        Assert.True(Module1.ReferenceList == null);
    }
}
