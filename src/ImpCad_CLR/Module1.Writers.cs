/*
 * Converts engine elements into the fixed-layout native records that the host reads through the
 * token data block, writing each field by byte offset for the 32-bit layout, where every pointer
 * takes 4 bytes. Variable-length parts such as points, doubles, text lines, the fill object and
 * the axis go into separate native allocations, and their pointers are stored in the record. Each
 * writer that takes a references argument then allocates a 76-byte reference block, passes it the
 * finished record through InitReferences, and AddReferences pushes it onto the global
 * ReferenceList and returns it to the caller. FreeReferences releases those allocations slot by
 * slot. Strings become null-terminated ANSI before being copied into 256-byte fields.
 */
namespace ImpCad_CLR;

using ImpCadCs;
using System.Runtime.InteropServices;

/// <summary>
/// The writers that pack each engine element into its native record (the layouts that the
/// ToManaged readers read), the text conversions, and the list of reference blocks.
/// </summary>
internal partial class Module1
{
    /// <summary>
    /// Head of the list of reference blocks, newest first; FreeAllocations frees it.
    /// </summary>
    internal unsafe static ReferenceBlock* ReferenceList;

    internal static bool ph;

    /// <summary>
    /// Holds the receiver that ReleaseReceiver disposes.
    /// </summary>
    internal static class ReceiverHolder
    {
        internal static OdbiorcaTokenow Receiver;
    }

    /// <summary>
    /// The start: creates the receiver that hands each packed record to the host's callback (a
    /// cdecl function taking the header and the data block) and registers it for ReleaseReceiver.
    /// </summary>
    internal static Odbiorca_tokenow StartReceiver(System.IntPtr hostCallback)
    {
        Odbiorca_tokenow receiver = new Odbiorca_tokenow(hostCallback);
        // Storing the new receiver replaces any earlier one in the holder, so ReleaseReceiver only
        // reaches the latest.
        ReceiverHolder.Receiver = receiver;
        return receiver;
    }

    /// <summary>
    /// ANSI text of the given length to a string, through a wide buffer sized by GetWideLength.
    /// </summary>
    internal unsafe static string FromAnsi(sbyte* text, uint length)
    {
        // The wide length is measured from the ANSI text first, so the buffer is allocated once at
        // the needed size.
        uint wideLength = GetWideLength(text, length);
        WideBuffer buffer;
        Allocate(&buffer, wideLength);
        try
        {
            ConvertToWide(Get(&buffer), wideLength, text, length);
            return new string(Get(&buffer));
        }
        finally
        {
            // The finally frees the wide buffer whether or not the conversion throws; by this
            // point the string has already copied its characters.
            Free(&buffer);
        }
    }

    /// <summary>
    /// A string to null-terminated ANSI text in a new buffer, which the caller frees or detaches.
    /// </summary>
    internal unsafe static AnsiBuffer* ToAnsi(AnsiBuffer* buffer, string text)
    {
        fixed (char* wide = text)
        {
            // The first call passes no output buffer and a size of 0 and returns the byte count
            // the text needs; the second call writes into a buffer one byte larger.
            int length = WideToMultiByte(3u, 0u, wide, text.Length, null, 0, null, null);
            sbyte* ansi = Get(Allocate(buffer, (uint)length + 1u));
            WideToMultiByte(3u, 0u, wide, text.Length, ansi, length, null, null);
            // The terminator goes into the extra byte: for a 4-byte conversion the buffer is 5
            // bytes long and ansi[4] is 0.
            ansi[length] = 0;
        }
        return buffer;
    }

    /// <summary>
    /// Fills an empty char[256] field; a null string leaves it empty.
    /// </summary>
    internal unsafe static void ToNative(TextField* target, string text)
    {
        // A null string writes nothing, so the field keeps what it held, which is zeros in a
        // cleared record.
        if (text != null)
        {
            AnsiBuffer buffer;
            CopyIfEmpty((sbyte*)target, 256u, Get(ToAnsi(&buffer, text)));
            // The temporary ANSI buffer is freed once its bytes are in the 256-byte field.
            Free(&buffer);
        }
    }

    /// <summary>
    /// Packs an edge into 24 bytes. The first 16 bits hold the style in bits 0-3, the width type in
    /// bits 4-6 and the cap style in bits 7-9, so style 3, width type 2 and cap 1 give 3 + 32 + 128
    /// = 163. The extended style ident sits at 2 (0 when there is none) and the width, as a double,
    /// at 8.
    /// </summary>
    internal unsafe static void ToNative(EdgeRecord* target, IE_TYPES.IER_EDGE edge)
    {
        *(ushort*)target = (ushort)((edge.m_edgeStyle & 0xF) | ((int)edge.m_typWidth & 7) << 4 | ((int)edge.m_capStyle & 7) << 7);
        // Called after the single store that replaced all 16 bits at offset 0.
        SetMiterLimit(target, edge.m_miterLimit);
        *(ushort*)((byte*)target + 2) = edge.m_edgeStyleEx?.m_identStylu ?? 0;
        SetColor(target, edge.m_rgbColor);
        *(double*)((byte*)target + 8) = edge.m_dblWidth;
    }

    /// <summary>
    /// Version 4 project record filling the whole 1424-byte block: four text fields 256 bytes apart
    /// starting at 4, six 16-byte points from 1032, the drawing unit at 1132, and view corners at
    /// 1392 and 1408, the last ending at 1408 + 16 = 1424. It stores no pointers and takes no
    /// reference block.
    /// </summary>
    internal unsafe static void ToNative(ProjectRecord* target, IE_TYPES.IER_PROJECT project)
    {
        *(int*)target = 4;
        ToNative((TextField*)((byte*)target + 4), project.m_szName);
        ToNative((TextField*)((byte*)target + 260), project.m_szAcadVer);
        ToNative((TextField*)((byte*)target + 516), project.m_szCodePage);
        ToNative((TextField*)((byte*)target + 772), project.m_szCLayer);
        ToNative((PointRecord*)((byte*)target + 1032), project.m_nExtMin);
        ToNative((PointRecord*)((byte*)target + 1048), project.m_nExtMax);
        ToNative((PointRecord*)((byte*)target + 1064), project.m_nLimMin);
        ToNative((PointRecord*)((byte*)target + 1080), project.m_nLimMax);
        ToNative((PointRecord*)((byte*)target + 1096), project.m_nUCSXDir);
        ToNative((PointRecord*)((byte*)target + 1112), project.m_nUCSYDir);
        SetBackColor(target, project.m_rgbBackColor);
        ToNative((TextField*)((byte*)target + 1132), project.m_szDrawingUnit);
        ToNative((PointRecord*)((byte*)target + 1392), project.m_rogWidoku1);
        ToNative((PointRecord*)((byte*)target + 1408), project.m_rogWidoku2);
    }

    /// <summary>
    /// Version 4 layer: ident at 4, name from 8 to 263, then four ints up to 279, with the boolean
    /// stored as 1 or 0.
    /// </summary>
    internal unsafe static void ToNative(LayerRecord* target, IE_TYPES.IER_LAYER layer, ReferenceBlock** references)
    {
        *(int*)target = 4;
        *(int*)((byte*)target + 4) = layer.m_nIdent;
        ToNative((TextField*)((byte*)target + 8), layer.m_szName);
        *(int*)((byte*)target + 264) = layer.flags;
        *(int*)((byte*)target + 268) = layer.colorNumber;
        *(int*)((byte*)target + 272) = layer.noplot;
        *(int*)((byte*)target + 276) = layer.m_bNieprzezroczysta ? 1 : 0;
        // The block is created only after every field is written, so InitReferences receives the
        // finished record.
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// Version 1 group: idents at 4 to 12 and the name at 16, four bytes earlier than WriteHeader
    /// places it, as a group has no fill ident.
    /// </summary>
    internal unsafe static void ToNative(GroupRecord* target, IE_TYPES.IER_GROUP group, ReferenceBlock** references)
    {
        *(int*)target = 1;
        *(int*)((byte*)target + 4) = group.m_nIdent;
        *(int*)((byte*)target + 8) = group.m_nIdLayer;
        *(int*)((byte*)target + 12) = group.m_nIdGroup;
        ToNative((TextField*)((byte*)target + 16), group.m_szName);
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// The line as the host reads it: the next points and the bulges behind pointers (the point
    /// count at 336), closed at 348, height at 352 and the axis at 360.
    /// </summary>
    internal unsafe static void ToNative(LineRecord* target, IE_TYPES.IER_LINE line, ReferenceBlock** references, [MarshalAs(UnmanagedType.U1)] bool allocate)
    {
        // Version 2 header; the fields of the line itself start at 280 with the 24-byte edge.
        WriteHeader((byte*)target, 2, line);
        ToNative((EdgeRecord*)((byte*)target + 280), line.m_Edge);
        ToNative((PointRecord*)((byte*)target + 304), line.m_ptBeg);
        ToNative((PointRecord*)((byte*)target + 320), line.m_ptEnd);
        *(int*)((byte*)target + 336) = line.m_pNextPt?.Length ?? 0;
        *(PointRecord**)((byte*)target + 340) = ToNative(line.m_pNextPt);
        *(double**)((byte*)target + 344) = ToNative(line.m_pBulge);
        *(int*)((byte*)target + 348) = line.m_bClosed;
        *(double*)((byte*)target + 352) = line.m_dHeight;
        *(Point3DRecord**)((byte*)target + 360) = CreateAxis(line.m_zAxis);
        // The axis at 360 is a 4-byte pointer, which is why the record is 364 bytes; the bulge
        // array at 344 has no count of its own.
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// Version 1 multi-line: its arrays start at 276, right after the 256-byte name, and only the
    /// segment count is stored, at 284.
    /// </summary>
    internal unsafe static void ToNative(MLineRecord* target, IE_TYPES.IER_MLINE mline, ReferenceBlock** references)
    {
        WriteHeader((byte*)target, 1, mline);
        *(double**)((byte*)target + 276) = ToNative(mline.m_pVertices);
        *(double**)((byte*)target + 280) = ToNative(mline.m_pSegments);
        *(int*)((byte*)target + 284) = mline.m_pSegments?.Length ?? 0;
        *(double**)((byte*)target + 288) = ToNative(mline.m_pElements);
        SetColor(target, mline.m_rgbColor);
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// Version 3 ellipse: centre, start and end points 16 bytes apart from 304, then the height and
    /// two angles as doubles, and the axis pointer at 376 closing the 380-byte record.
    /// </summary>
    internal unsafe static void ToNative(EllipseRecord* target, IE_TYPES.IER_ELLIPSE ellipse, ReferenceBlock** references)
    {
        WriteHeader((byte*)target, 3, ellipse);
        ToNative((EdgeRecord*)((byte*)target + 280), ellipse.m_Edge);
        ToNative((PointRecord*)((byte*)target + 304), ellipse.m_ptC);
        ToNative((PointRecord*)((byte*)target + 320), ellipse.m_ptStart);
        ToNative((PointRecord*)((byte*)target + 336), ellipse.m_ptEnd);
        *(double*)((byte*)target + 352) = ellipse.m_dHeight;
        *(double*)((byte*)target + 360) = ellipse.m_angleStart;
        *(double*)((byte*)target + 368) = ellipse.m_angleEnd;
        *(Point3DRecord**)((byte*)target + 376) = CreateAxis(ellipse.m_zAxis);
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// Version 2 arc: two closing flags at 352 and 356, the height at 360 and the axis pointer at
    /// 368, 372 bytes in all.
    /// </summary>
    internal unsafe static void ToNative(ArcRecord* target, IE_TYPES.IER_ARC arc, ReferenceBlock** references)
    {
        WriteHeader((byte*)target, 2, arc);
        ToNative((EdgeRecord*)((byte*)target + 280), arc.m_Edge);
        ToNative((PointRecord*)((byte*)target + 304), arc.m_ptC);
        ToNative((PointRecord*)((byte*)target + 320), arc.m_ptBeg);
        ToNative((PointRecord*)((byte*)target + 336), arc.m_ptEnd);
        *(int*)((byte*)target + 352) = arc.m_bClosedByChord;
        *(int*)((byte*)target + 356) = arc.m_bClosedByRadius;
        *(double*)((byte*)target + 360) = arc.m_dHeight;
        *(Point3DRecord**)((byte*)target + 368) = CreateAxis(arc.m_zAxis);
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// Version 1 spline: control points at 304 and knots at 308, with only the knot count stored,
    /// at 312; the axis pointer sits at 336.
    /// </summary>
    internal unsafe static void ToNative(SplineRecord* target, IE_TYPES.IER_SPLINE spline, ReferenceBlock** references, [MarshalAs(UnmanagedType.U1)] bool allocate)
    {
        WriteHeader((byte*)target, 1, spline);
        ToNative((EdgeRecord*)((byte*)target + 280), spline.m_Edge);
        *(double**)((byte*)target + 304) = ToNative(spline.m_pControlPoints);
        *(double**)((byte*)target + 308) = ToNative(spline.m_pKnots);
        *(int*)((byte*)target + 312) = spline.m_pKnots?.Length ?? 0;
        *(Point3DRecord**)((byte*)target + 336) = CreateAxis(spline.m_zAxis);
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// The text lines go into a new array of 360-byte records, each text detached into its line.
    /// </summary>
    internal unsafe static void ToNative(TextRecord* target, IE_TYPES.IER_TEXT text, ReferenceBlock** references, [MarshalAs(UnmanagedType.U1)] bool allocate)
    {
        *(int*)target = 1;
        *(int*)((byte*)target + 4) = text.m_nIdent;
        *(int*)((byte*)target + 8) = text.m_nIdLayer;
        *(int*)((byte*)target + 12) = text.m_nIdGroup;
        ToNative((TextField*)((byte*)target + 16), text.m_szName);
        *(int*)((byte*)target + 272) = text.m_nIdFill;
        int count = text.m_pText?.Length ?? 0;
        // The line array is zeroed first because each line's font name goes into a text field that
        // is filled only when empty; two lines take 720 bytes, with line i starting at i * 360.
        byte* lines = count > 0 ? (byte*)Clear(AllocateArray((uint)(count * 360)), (uint)(count * 360)) : null;
        for (int i = 0; i < count; i++)
        {
            // Each line's text is detached into the line, so from here on the record owns it and
            // FreeReferences releases it.
            ToNative((TextLineRecord*)(lines + i * 360), text.m_pText[i]);
        }
        *(byte**)((byte*)target + 276) = lines;
        *(int*)((byte*)target + 280) = count;
        *(int*)((byte*)target + 288) = text.m_nVertAlignment;
        *(int*)((byte*)target + 292) = text.m_nHorzAlignment;
        *(int*)((byte*)target + 296) = (int)text.m_nMultiline;
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// Version 1 dimension: idents at 4 to 16, the point array pointer at 168 and its count at 172,
    /// which closes the 176-byte record.
    /// </summary>
    internal unsafe static void ToNative(DimensionRecord* target, IE_TYPES.IER_DIM dimension, ReferenceBlock** references)
    {
        *(int*)target = 1;
        *(int*)((byte*)target + 4) = dimension.m_nIdent;
        *(int*)((byte*)target + 8) = dimension.m_nIdLayer;
        *(int*)((byte*)target + 12) = dimension.m_nIdGroup;
        *(int*)((byte*)target + 16) = dimension.m_nIdFill;
        *(double**)((byte*)target + 168) = ToNative(dimension.m_pPoints);
        *(int*)((byte*)target + 172) = dimension.m_pPoints?.Length ?? 0;
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// The fill lines go into a new array of 64-byte records and the fill object, if any, into a
    /// new 288-byte record. The background flag is stored inverted, as ToManaged reads it.
    /// </summary>
    internal unsafe static void ToNative(FillRecord* target, IE_TYPES.IER_FILL fill, ReferenceBlock** references)
    {
        *(int*)target = 4;
        *(int*)((byte*)target + 4) = fill.m_nIdent;
        *(int*)((byte*)target + 8) = fill.m_nIdLayer;
        *(int*)((byte*)target + 12) = fill.m_nIdGroup;
        // Name at 16 and style at 272, 256 bytes each, so the line array pointer follows at 528
        // and its count at 532.
        ToNative((TextField*)((byte*)target + 16), fill.m_szName);
        ToNative((TextField*)((byte*)target + 272), fill.m_szStyle);
        int count = fill.m_pLines?.Length ?? 0;
        // Two fill lines take 128 bytes, with line i at i * 64.
        byte* lines = count > 0 ? (byte*)AllocateArray((uint)(count * 64)) : null;
        for (int i = 0; i < count; i++)
        {
            ToNative((FillLineRecord*)(lines + i * 64), fill.m_pLines[i]);
        }
        *(byte**)((byte*)target + 528) = lines;
        *(int*)((byte*)target + 532) = count;
        // After the colour come the fill type at 544, the angle as a double at 552, the scale
        // narrowed to a float at 560, and the flag at 572, stored as 0 when
        // m_nieDopasowujKoloruDoTla is true and as 1 when it is false.
        SetColor(target, fill.m_rgbColor);
        *(int*)((byte*)target + 544) = (int)fill.m_fillType;
        *(double*)((byte*)target + 552) = fill.m_dGlobAngle;
        *(float*)((byte*)target + 560) = (float)fill.m_dScale;
        *(int*)((byte*)target + 564) = fill.m_bJoined;
        *(int*)((byte*)target + 572) = fill.m_nieDopasowujKoloruDoTla ? 0 : 1;
        *((byte*)target + 576) = fill.m_przezroczystosc;
        FillObjectRecord* fillObject = null;
        if (fill.m_pObject != null)
        {
            // The object record is zeroed before its name is written, for the same empty-field
            // reason as the text lines; the name ends at 260 and the three offsets fill 264 to
            // 287.
            fillObject = (FillObjectRecord*)Clear(Allocate(288u), 288u);
            *(int*)fillObject = fill.m_pObject.m_nIdent;
            ToNative((TextField*)((byte*)fillObject + 4), fill.m_pObject.m_szName);
            *(double*)((byte*)fillObject + 264) = fill.m_pObject.m_OffsX;
            *(double*)((byte*)fillObject + 272) = fill.m_pObject.m_OffsY;
            *(double*)((byte*)fillObject + 280) = fill.m_pObject.m_OffsX2;
        }
        *(FillObjectRecord**)((byte*)target + 580) = fillObject;
        *(int*)((byte*)target + 584) = fill.m_nIdentImage;
        // Linked last, once the line array, the object and the image ident are all in place.
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// Version 1 construction line: edge at 280 and the two points at 304 and 320, ending at 336.
    /// </summary>
    internal unsafe static void ToNative(XLineRecord* target, IE_TYPES.IER_XLINE xline, ReferenceBlock** references)
    {
        WriteHeader((byte*)target, 1, xline);
        ToNative((EdgeRecord*)((byte*)target + 280), xline.m_Edge);
        ToNative((PointRecord*)((byte*)target + 304), xline.m_ptBeg);
        ToNative((PointRecord*)((byte*)target + 320), xline.m_ptEnd);
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// Version 1 construction point: edge at 280 and a single point at 304, ending at 320.
    /// </summary>
    internal unsafe static void ToNative(XPointRecord* target, IE_TYPES.IER_XPOINT xpoint, ReferenceBlock** references)
    {
        WriteHeader((byte*)target, 1, xpoint);
        ToNative((EdgeRecord*)((byte*)target + 280), xpoint.m_Edge);
        ToNative((PointRecord*)((byte*)target + 304), xpoint.m_pt);
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// Version 1 multi-edge: edges at 276 with their count at 280, points at 284, and widths at 288
    /// with their count at 292.
    /// </summary>
    internal unsafe static void ToNative(MultiEdgeRecord* target, IE_TYPES.IER_MULTI_EDGE multiEdge, ReferenceBlock** references)
    {
        WriteHeader((byte*)target, 1, multiEdge);
        *(double**)((byte*)target + 276) = ToNative(multiEdge.m_pEdges);
        *(int*)((byte*)target + 280) = multiEdge.m_pEdges?.Length ?? 0;
        *(double**)((byte*)target + 284) = ToNative(multiEdge.m_pPoints);
        *(double**)((byte*)target + 288) = ToNative(multiEdge.m_pWidths);
        *(int*)((byte*)target + 292) = multiEdge.m_pWidths?.Length ?? 0;
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// Version 1 image: edge at 280, the data array at 348 and its length at 352.
    /// </summary>
    internal unsafe static void ToNative(ImageRecord* target, IE_TYPES.IER_IMAGE image, ReferenceBlock** references, [MarshalAs(UnmanagedType.U1)] bool allocate)
    {
        WriteHeader((byte*)target, 1, image);
        ToNative((EdgeRecord*)((byte*)target + 280), image.m_Edge);
        *(double**)((byte*)target + 348) = ToNative(image.m_pData);
        *(int*)((byte*)target + 352) = image.m_pData?.Length ?? 0;
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// Version 1 edge style, 20 bytes: ident at 4, length type as 16 bits at 8, and the segment
    /// count at 12 before the pointer at 16; segments {2.0, 1.0} give a count of 2 and a 16-byte
    /// array.
    /// </summary>
    internal unsafe static void ToNative(EdgeStyleRecord* target, IE_TYPES.IER_EDGE_STYLE style, ReferenceBlock** references)
    {
        *(int*)target = 1;
        *(int*)((byte*)target + 4) = style.m_identStylu;
        *(ushort*)((byte*)target + 8) = (ushort)style.m_typDlug;
        *(int*)((byte*)target + 12) = style.m_lSegment?.Length ?? 0;
        *(double**)((byte*)target + 16) = ToNative(style.m_lSegment);
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// Version 1 insert: attribute array at 280 and its length at 284.
    /// </summary>
    internal unsafe static void ToNative(InsertRecord* target, IE_TYPES.IER_INSERT insert, ReferenceBlock** references)
    {
        WriteHeader((byte*)target, 1, insert);
        *(double**)((byte*)target + 280) = ToNative(insert.m_pAttributes);
        *(int*)((byte*)target + 284) = insert.m_pAttributes?.Length ?? 0;
        AddReferences(InitReferences((ReferenceBlock*)Allocate(76u), target), references);
    }

    /// <summary>
    /// The slots of a reference block that hold arrays (see InitReferences).
    /// </summary>
    private static readonly int[] ArraySlots = { 0, 1, 2, 3, 4, 5, 6, 9, 10, 12, 13, 14, 15, 17 };

    /// <summary>
    /// Frees what a reference block records: the text lines as ClearSymbols does, the fill object
    /// and the axis as single objects, every other slot as an array. The block itself stays.
    /// </summary>
    internal unsafe static void FreeReferences(ReferenceBlock* references)
    {
        // The block is read as ints, one for each 4-byte pointer of the 32-bit layout.
        int* slot = (int*)references;
        byte* lines = *(byte**)(slot + 7);
        if (lines != null)
        {
            for (int i = 0; i < slot[8]; i++)
            {
                // Each 360-byte line keeps its detached text pointer at offset 0.
                DeleteSized(*(void**)(lines + i * 360), 1u);
            }
            DeleteArray(lines);
        }
        // The sizes match the records: 288 bytes for a fill object and 24 for a 3D axis point.
        DeleteSized(*(void**)(slot + 11), 288u);
        DeleteSized(*(void**)(slot + 16), 24u);
        // Slot 18 is left alone, so the link to the next block survives.
        foreach (int index in ArraySlots)
        {
            DeleteArray(*(void**)(slot + index));
        }
    }

    /// <summary>
    /// Links a block filled by InitReferences at the head of ReferenceList and hands it to the caller.
    /// </summary>
    private unsafe static void AddReferences(ReferenceBlock* block, ReferenceBlock** references)
    {
        *(ReferenceBlock**)((byte*)block + 72) = ReferenceList;
        // Newest first: after a layer and then a line, ReferenceList points at the line's block,
        // whose offset 72 points at the layer's block.
        ReferenceList = block;
        *references = block;
    }

    /// <summary>
    /// The entity header: version, ident 4, layer 8, group 12, fill 16, name 20.
    /// </summary>
    private unsafe static void WriteHeader(byte* target, int version, IE_TYPES.IER_ENTITYBASE entity)
    {
        *(int*)target = version;
        *(int*)(target + 4) = entity.m_nIdent;
        *(int*)(target + 8) = entity.m_nIdLayer;
        *(int*)(target + 12) = entity.m_nIdGroup;
        *(int*)(target + 16) = entity.m_nIdFill;
        // The name fills 20 to 275, so the entity's own fields follow from 276.
        ToNative((TextField*)(target + 20), entity.m_szName);
    }

    private unsafe static void ToNative(TextLineRecord* target, IE_TYPES.IER_TEXT_L textLine)
    {
        // A null text leaves the pointer at 0 null; otherwise Detach keeps the buffer alive, owned
        // by the line.
        AnsiBuffer buffer;
        *(sbyte**)target = textLine.m_pText == null ? null : Detach(ToAnsi(&buffer, textLine.m_pText));
        // The font at 8 takes 312 bytes, up to 320 where the begin point starts; the newline flag
        // sits at 352 of the 360 bytes.
        ToNative((FontRecord*)((byte*)target + 8), textLine.m_Font);
        ToNative((PointRecord*)((byte*)target + 320), textLine.m_ptBeg);
        ToNative((PointRecord*)((byte*)target + 336), textLine.m_ptEnd);
        *(int*)((byte*)target + 352) = textLine.m_bNewLine;
    }

    /// <summary>
    /// Height at 0, name at 8, charset at 264, style flags at 272 to 284, pitch at 288 and width
    /// factor at 296, 312 bytes in all.
    /// </summary>
    private unsafe static void ToNative(FontRecord* target, IE_TYPES.IER_FONT font)
    {
        *(double*)target = font.m_dFontHeight;
        ToNative((TextField*)((byte*)target + 8), font.m_szFontName);
        *(int*)((byte*)target + 264) = font.m_nCharSet;
        SetColor(target, font.m_rgbColor);
        *(int*)((byte*)target + 272) = font.m_bBold;
        *(int*)((byte*)target + 276) = font.m_bItalic;
        *(int*)((byte*)target + 280) = font.m_bUnderline;
        *(int*)((byte*)target + 284) = font.m_bStrikeout;
        *(int*)((byte*)target + 288) = font.m_nPitchAndFamily;
        *(double*)((byte*)target + 296) = font.m_dFontWidthFactor;
    }

    /// <summary>
    /// A new native array of the points, or null for none.
    /// </summary>
    private unsafe static PointRecord* ToNative(IE_TYPES.IER_POINT[] points)
    {
        // Null and empty both give null, which matches the counts the writers store as Length ??
        // 0, which is 0 in both cases.
        if (points == null || points.Length == 0)
        {
            return null;
        }
        // 16 bytes per point, so three points take 48.
        PointRecord* target = (PointRecord*)AllocateArray((uint)(points.Length * 16));
        for (int i = 0; i < points.Length; i++)
        {
            ToNative(target + i, points[i]);
        }
        return target;
    }

    /// <summary>
    /// A new native array of the values, or null for none.
    /// </summary>
    private unsafe static double* ToNative(double[] values)
    {
        if (values == null || values.Length == 0)
        {
            return null;
        }
        double* target = (double*)AllocateArray((uint)(values.Length * 8));
        // Marshal.Copy copies the managed doubles into the new native array.
        Marshal.Copy(values, 0, (System.IntPtr)target, values.Length);
        return target;
    }

    /// <summary>
    /// Zeroes size bytes one at a time and returns the same pointer, so it can wrap an allocation
    /// in one expression.
    /// </summary>
    internal unsafe static void* Clear(void* memory, uint size)
    {
        for (uint i = 0; i < size; i++)
        {
            ((byte*)memory)[i] = 0;
        }
        return memory;
    }
}
