/*
 * Moves CAD drawing data between unmanaged records, which are read and written at fixed byte
 * offsets with pointers held as 4-byte values, and the managed IER_* objects. The Read* methods
 * fill a managed object from a record. ReadLine, ReadArc, ReadEllipse and ReadFillLine pass their
 * embedded edge to ReadEdge along with the edge style dictionary, and several readers check the
 * int at offset 0 before reading later fields. The Write*Token methods write a numeric type code
 * into a token header and, for every token except progress, pass the payload to a ToNative
 * overload. InitAllocationInfo copies a record's heap pointers into a 76-byte ReferenceBlock; the
 * ReferenceList chain of these blocks is released by FreeAllocationList, which ConvertToken runs
 * before writing a token and Shutdown runs after Globals.Destroy.
 */
using static ImpCadCs.IE_TYPES;
using static ImpCad_CLR.Module1;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;

internal partial class Module1
{
    private const int ConversionFailedResult = 255;

    /// <summary>
    /// Returns unmanaged memory for the requested size. CreateCharBuffer and CreateWideCharBuffer
    /// get their buffers here and store the result as a 4-byte value; FreeCharBuffer and
    /// FreeWideCharBuffer hand it to FreeArray.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* AllocateArray(uint size);

    /// <summary>
    /// CopyIfEmpty calls this with the destination capacity and the source length, which it
    /// measures up to the source's terminating zero, so the length passed excludes that zero.
    /// </summary>
    [DllImport("VCRUNTIME140.dll", EntryPoint = "?_log10_special@@YAOOH@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int CopyString(sbyte* destination, uint destinationSize, sbyte* source, uint sourceLength);

    /// <summary>
    /// Releases the char and wide-char buffers and the text line array that FreeTextLines drops.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void FreeArray(void* pointer);

    /// <summary>
    /// Win32 conversion. With a null destination and a size of 0 it only returns how many UTF-16
    /// units the input needs, which is how GetWideCharCount uses it; ConvertToWideChar passes a
    /// real buffer.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "MultiByteToWideChar", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int MultiByteToWideChar(uint codePage, uint flags, sbyte* source, int sourceLength, char* destination, int destinationSize);

    [DllImport("kernel32.dll", EntryPoint = "WideCharToMultiByte", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int WideCharToMultiByte(uint codePage, uint flags, char* source, int sourceLength, sbyte* destination, int destinationSize, sbyte* defaultChar, int* usedDefaultChar);

    /// <summary>
    /// AllocatePoint3D takes its 24-byte x, y, z blocks from here.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* Allocate(uint size);

    [DllImport("VCRUNTIME140.dll", EntryPoint = "??R@YAXAAVexception@@ABV0@@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void CopyData(void* source, void* target);

    [DllImport("CORE_RL.DLL", EntryPoint = "?operator_delete@@YAXPAX@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ReleaseData(void* data);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void FreeArraySized(void* pointer, uint size);

    /// <summary>
    /// Bound to the C runtime free. FreeText, FreeTextLines and FreeAllocationList release their
    /// blocks through it.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void FreeSized(void* pointer, uint size);

    [DllImport("VCRUNTIME140.dll", EntryPoint = "??3@YAXPAX@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void ReleaseNative(NativeObject* value);

    [DllImport("CORE_RL.DLL", EntryPoint = "?operator_delete@@YAXPAX@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void CopyNative(NativeObject* target, NativeObject* source);

    internal static unsafe void DestroyException(NativeException* exception)
    {
        ReleaseData(exception);
    }

    /// <summary>
    /// Passes target first and source second to CopyData, then returns the same target pointer it
    /// received.
    /// </summary>
    internal static unsafe NativeException* CopyException(NativeException* target, NativeException* source)
    {
        CopyData(target, source);
        return target;
    }

    /// <summary>
    /// Only the first 4 bytes are moved. A null source stores 0, so a missing ident reads as zero
    /// rather than leaving target unchanged.
    /// </summary>
    internal static unsafe void AssignIdent(Ident* target, IdentSource* source)
    {
        if (source != null)
        {
            *(int*)target = *(int*)source;
        }
        else
        {
            *(int*)target = 0;
        }
    }

    /// <summary>
    /// Sizes a UTF-16 buffer for ConvertToWideChar, including room for the terminating null that
    /// ConvertToWideChar writes.
    /// </summary>
    internal static unsafe uint GetWideCharCount(sbyte* source, uint length)
    {
        // MultiByteToWideChar takes an int length, so anything above int.MaxValue is rejected
        // before the cast can turn it negative.
        if (length > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }
        // Code page 3 is CP_THREAD_ACP, the calling thread's ANSI code page. The null destination
        // and zero size request only the count.
        uint count = (uint)MultiByteToWideChar(3u, 0u, source, (int)length, null, 0);
        // A zero result means failure only when there was input. Empty input legitimately needs no
        // units and falls through to return 1.
        if (count == 0u && length != 0u)
        {
            throw new ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
        }
        // Adds one unit for the terminator. Five ASCII bytes need 5 units, so 6 is returned; empty
        // input returns 1.
        return count + 1u;
    }

    /// <summary>
    /// Converts into a caller buffer of destinationSize units and always terminates it; the usual
    /// size comes from GetWideCharCount.
    /// </summary>
    internal static unsafe void ConvertToWideChar(char* destination, uint destinationSize, sbyte* source, uint sourceLength)
    {
        // Both sizes are narrowed to int for the API call, so each is checked against int.MaxValue
        // first.
        if (destinationSize > int.MaxValue || sourceLength > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }
        uint written = (uint)MultiByteToWideChar(3u, 0u, source, (int)sourceLength, destination, (int)destinationSize);
        // Success needs a free slot after the converted text for the null (written below
        // destinationSize). The converted count must also be non-zero, unless the buffer is a
        // single unit, which is the empty-string case GetWideCharCount sizes as 1. For example, 5
        // units into a 6-unit buffer puts the null at index 5, while 6 units into a 6-unit buffer
        // throws.
        if (written < destinationSize && (written != 0u || destinationSize == 1u))
        {
            destination[written] = '\0';
            return;
        }
        throw new ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
    }

    /// <summary>
    /// Stores the color at offset 4 and sets the byte at offset 16 to 1 along with it. GetEdgeColor
    /// reads back only the 4-byte color and ignores that byte.
    /// </summary>
    internal static unsafe void SetEdgeColor(EdgeRecord* edge, uint color)
    {
        *(int*)((byte*)edge + 4) = (int)color;
        *(sbyte*)((byte*)edge + 16) = 1;
    }

    internal static unsafe uint GetEdgeColor(EdgeRecord* edge)
    {
        return (uint)(*(int*)((byte*)edge + 4));
    }

    /// <summary>
    /// Encodes the limit in the top six bits of the edge's first 16-bit word as (int)((limit - 1) *
    /// 65 / 20 + 1), keeping the low ten bits. For example, 5 gives 4 * 65 / 20 + 1 = 14, and 20
    /// gives 62 after truncation, which still fits the six bits.
    /// </summary>
    internal static unsafe void SetMiterLimit(EdgeRecord* edge, double miterLimit)
    {
        // Values are clamped to the range 1 to 20 before encoding. Exactly 10 is special: it is
        // stored as code 0, which GetMiterLimit turns back into 10 exactly.
        if (miterLimit < 1d)
        {
            miterLimit = 1d;
        }
        else if (miterLimit > 20d)
        {
            miterLimit = 20d;
        }
        else if (miterLimit == 10d)
        {
            *(short*)edge = (short)(*(ushort*)edge & 1023);
            // Code 0 is never produced by the formula below, because its smallest result, for a
            // limit of 1, is 1.
            return;
        }
        *(short*)edge = (short)((int)((miterLimit - 1d) * 65d / 20d + 1d) << 10 | *(ushort*)edge & 1023);
    }

    /// <summary>
    /// Reverses SetMiterLimit only approximately: code 14 gives (14 - 1) * 20 / 65 + 1 = 5, for 5
    /// and 5.2 alike.
    /// Code 0 always gives 10.
    /// </summary>
    internal static unsafe double GetMiterLimit(EdgeRecord* edge)
    {
        // The shift drops the low ten bits, which hold the style, width type and cap style that
        // ReadEdge decodes separately.
        ushort code = (ushort)((uint)(*(ushort*)edge) >> 10);
        if (code != 0)
        {
            return (code - 1) * 20d / 65d + 1d;
        }
        return 10d;
    }

    /// <summary>
    /// Same pattern as SetEdgeColor, applied to a font record: the color is stored at offset 268
    /// and the byte at offset 304 is set to 1.
    /// </summary>
    internal static unsafe void SetFontColor(FontRecord* font, uint color)
    {
        *(int*)((byte*)font + 268) = (int)color;
        *(sbyte*)((byte*)font + 304) = 1;
    }

    /// <summary>
    /// Reads the same offset 268 that ReadFont copies into m_rgbColor.
    /// </summary>
    internal static unsafe uint GetFontColor(FontRecord* font)
    {
        return (uint)(*(int*)((byte*)font + 268));
    }

    /// <summary>
    /// The line record's first 4 bytes hold a text pointer. It is freed when non-zero and then
    /// always zeroed, so a second call frees nothing.
    /// </summary>
    internal static unsafe void FreeText(TextLineRecord* text)
    {
        uint pointer = (uint)(*(int*)text);
        if (pointer != 0u)
        {
            FreeSized((void*)pointer, 1u);
        }
        *(int*)text = 0;
    }

    /// <summary>
    /// A text record keeps a pointer to its line array at offset 276 and the line count at offset
    /// 280. Nothing happens when the pointer is zero.
    /// </summary>
    internal static unsafe void FreeTextLines(TextRecord* text)
    {
        if (*(int*)((byte*)text + 276) != 0)
        {
            int offset = 0;
            // The count is re-read from the record on each pass, and lines are 360 bytes apart,
            // the same stride ReadText uses.
            for (int index = 0; index < *(int*)((byte*)text + 280); index++)
            {
                // Each line address is the array pointer plus offset; for example, the third line
                // is at array + 720.
                TextLineRecord* line = (TextLineRecord*)(offset + *(int*)((byte*)text + 276));
                uint pointer = (uint)(*(int*)line);
                if (pointer != 0u)
                {
                    // Each line's own text is released before the array that holds the pointers,
                    // because the pointers cannot be read once the array is gone.
                    FreeSized((void*)pointer, 1u);
                }
                *(int*)line = 0;
                offset += 360;
            }
            // After the array is freed, both pointer and count are zeroed, so the record reads as
            // having no lines and a repeated call does nothing.
            FreeArray((void*)(*(int*)((byte*)text + 276)));
            *(int*)((byte*)text + 276) = 0;
            *(int*)((byte*)text + 280) = 0;
        }
    }

    /// <summary>
    /// The fill color goes to offset 540, the same offset ReadFill reads into m_rgbColor, and the
    /// byte at 568 is set to 1.
    /// </summary>
    internal static unsafe void SetFillColor(FillRecord* fill, uint color)
    {
        *(int*)((byte*)fill + 540) = (int)color;
        *(sbyte*)((byte*)fill + 568) = 1;
    }

    internal static unsafe uint GetFillColor(FillRecord* fill)
    {
        return (uint)(*(int*)((byte*)fill + 540));
    }

    /// <summary>
    /// Multi-line records keep their color at offset 292 and the byte that is set with it at 312.
    /// </summary>
    internal static unsafe void SetMLineColor(MLineRecord* mline, uint color)
    {
        *(int*)((byte*)mline + 292) = (int)color;
        *(sbyte*)((byte*)mline + 312) = 1;
    }

    internal static unsafe uint GetMLineColor(MLineRecord* mline)
    {
        return (uint)(*(int*)((byte*)mline + 292));
    }

    /// <summary>
    /// The background color is stored at offset 1128, which ReadProject reads into m_rgbBackColor,
    /// and the byte at 1388 is set to 1. That byte lies after the drawing unit text that starts at
    /// 1132.
    /// </summary>
    internal static unsafe void SetBackColor(ProjectRecord* project, uint color)
    {
        *(int*)((byte*)project + 1128) = (int)color;
        *(sbyte*)((byte*)project + 1388) = 1;
    }

    internal static unsafe uint GetBackColor(ProjectRecord* project)
    {
        return (uint)(*(int*)((byte*)project + 1128));
    }

    /// <summary>
    /// Fills destination only when its first byte is zero. A destination that already holds text is
    /// left as it is.
    /// </summary>
    internal static unsafe void CopyIfEmpty(sbyte* destination, uint destinationSize, sbyte* source)
    {
        if (*destination == 0)
        {
            sbyte* end = source;
            // Measures source up to its terminating zero, so the length given to CopyString does
            // not count the terminator.
            while (*end != 0)
            {
                end++;
            }
            int length = (int)(end - source);
            CopyString(destination, destinationSize, source, (uint)length);
        }
    }

    /// <summary>
    /// Point layout is x at offset 0 and y at offset 8, the same layout ReadPoint reads.
    /// </summary>
    internal static unsafe void WritePoint(PointRecord* target, IER_POINT point)
    {
        *(double*)target = point.x;
        *(double*)((byte*)target + 8) = point.y;
    }

    /// <summary>
    /// Adds z at offset 16, giving the 24-byte layout that AllocatePoint3D and ReadPoint3D use.
    /// </summary>
    internal static unsafe void WritePoint3D(Point3DRecord* target, IER_POINT3D point)
    {
        *(double*)target = point.x;
        *(double*)((byte*)target + 8) = point.y;
        *(double*)((byte*)target + 16) = point.z;
    }

    /// <summary>
    /// Returns null for a null point or for exactly (0, 0, 1). Any other value, such as (0, 0, -1),
    /// gets its own 24-byte block from Allocate.
    /// </summary>
    internal static unsafe Point3DRecord* AllocatePoint3D(IER_POINT3D point)
    {
        if ((object)point != null)
        {
            // (0, 0, 1) is never allocated, and ReadPoint3D maps that value and a null pointer
            // back to null. Either way the value is null after a round trip.
            if (point.x != 0d || point.y != 0d || point.z != 1d)
            {
                Point3DRecord* target = (Point3DRecord*)Allocate(24u);
                *(double*)target = point.x;
                *(double*)((byte*)target + 8) = point.y;
                *(double*)((byte*)target + 16) = point.z;
                return target;
            }
        }
        return null;
    }

    /// <summary>
    /// Arc records keep this pointer at offset 368 and ellipse records at offset 376.
    /// InitAllocationInfo copies both into slot 64 of a ReferenceBlock.
    /// </summary>
    internal static unsafe IER_POINT3D ReadPoint3D(Point3DRecord* source)
    {
        if (source != null)
        {
            double x = *(double*)source;
            // A stored (0, 0, 1) is reported as null, the same as an absent pointer.
            if (x != 0d || *(double*)((byte*)source + 8) != 0d || *(double*)((byte*)source + 16) != 1d)
            {
                return new IER_POINT3D(x, *(double*)((byte*)source + 8), *(double*)((byte*)source + 16));
            }
        }
        return null;
    }

    /// <summary>
    /// Writes into an existing IER_POINT instead of creating one, so the caller must pass a
    /// non-null point.
    /// </summary>
    internal static unsafe void ReadPoint(IER_POINT point, PointRecord* source)
    {
        point.x = *(double*)source;
        point.y = *(double*)((byte*)source + 8);
    }

    /// <summary>
    /// Font layout: height at 0, a name field of 256 bytes starting at 8, charset at 264, color at
    /// 268, and four style ints from 272 to 284. These are followed by pitch and family at 288 and
    /// the width factor double at 296.
    /// </summary>
    internal static unsafe void ReadFont(IER_FONT font, FontRecord* source)
    {
        font.m_dFontHeight = *(double*)source;
        font.m_szFontName = ToManagedString((TextField*)((byte*)source + 8));
        font.m_nCharSet = *(int*)((byte*)source + 264);
        font.m_rgbColor = (uint)(*(int*)((byte*)source + 268));
        font.m_bBold = *(int*)((byte*)source + 272);
        font.m_bItalic = *(int*)((byte*)source + 276);
        font.m_bUnderline = *(int*)((byte*)source + 280);
        font.m_bStrikeout = *(int*)((byte*)source + 284);
        font.m_nPitchAndFamily = *(int*)((byte*)source + 288);
        font.m_dFontWidthFactor = *(double*)((byte*)source + 296);
    }

    /// <summary>
    /// All edge flags share the first 16-bit word. Bits 0 to 3 hold the style, 4 to 6 the width
    /// type, 7 to 9 the cap style, and 10 to 15 the miter code. The width double is at offset 8.
    /// </summary>
    internal static unsafe void ReadEdge(IER_EDGE edge, EdgeRecord* source, Dictionary<int, IER_EDGE_STYLE> edgeStyleDict)
    {
        edge.m_dblWidth = *(double*)((byte*)source + 8);
        // Shifting left by 28 and then arithmetically right by 28 sign-extends the low four bits.
        // For example, raw bits 1111 become -1 and 0111 become 7, giving the range -8 to 7.
        edge.m_edgeStyle = (sbyte)(*(short*)source << 28 >> 28);
        edge.m_typWidth = (IER_EDGE.TypWidth)(*(ushort*)source >> 4 & 7);
        edge.m_capStyle = (IER_EDGE.CapStyle)(*(ushort*)source >> 7 & 7);
        edge.m_rgbColor = (uint)(*(int*)((byte*)source + 4));
        edge.m_miterLimit = GetMiterLimit(source);
        // The extended style id is the 16-bit value at offset 2. A null dictionary or a missing
        // key leaves m_edgeStyleEx null.
        if (edgeStyleDict == null || !edgeStyleDict.TryGetValue(*(ushort*)((byte*)source + 2), out edge.m_edgeStyleEx))
        {
            edge.m_edgeStyleEx = null;
        }
    }

    /// <summary>
    /// Reads an edge style record: its ident at offset 4, a width-type word at 8, a segment count
    /// at 12 and a pointer to that many doubles at 16.
    /// </summary>
    internal static unsafe void ReadEdgeStyle(IER_EDGE_STYLE edgeStyle, EdgeStyleRecord* source)
    {
        // The ident is cut to 16 bits, the same width ReadEdge uses for the key it looks up.
        edgeStyle.m_identStylu = (ushort)(*(int*)((byte*)source + 4));
        int count = *(int*)((byte*)source + 12);
        if (count > 0)
        {
            // The segment doubles are copied into a new managed array, so the result does not
            // depend on the native buffer afterwards. A count of zero or less gives null.
            edgeStyle.m_lSegment = new double[count];
            Marshal.Copy(new IntPtr(*(int*)((byte*)source + 16)), edgeStyle.m_lSegment, 0, *(int*)((byte*)source + 12));
        }
        else
        {
            edgeStyle.m_lSegment = null;
        }
        // Only the low three bits are used, the same mask ReadEdge applies to the width type in an
        // edge word.
        edgeStyle.m_typDlug = (IER_EDGE.TypWidth)(*(ushort*)((byte*)source + 8) & 7);
    }

    /// <summary>
    /// The four text fields are 256 bytes apart, at offsets 4, 260, 516 and 772. The extents,
    /// limits and UCS direction pairs follow as doubles from 1032 to 1120.
    /// </summary>
    internal static unsafe void ReadProject(IER_PROJECT project, ProjectRecord* source)
    {
        project.m_szName = ToManagedString((TextField*)((byte*)source + 4));
        project.m_szAcadVer = ToManagedString((TextField*)((byte*)source + 260));
        project.m_szCodePage = ToManagedString((TextField*)((byte*)source + 516));
        project.m_szCLayer = ToManagedString((TextField*)((byte*)source + 772));
        project.m_nExtMin.x = *(double*)((byte*)source + 1032);
        project.m_nExtMin.y = *(double*)((byte*)source + 1040);
        project.m_nExtMax.x = *(double*)((byte*)source + 1048);
        project.m_nExtMax.y = *(double*)((byte*)source + 1056);
        project.m_nLimMin.x = *(double*)((byte*)source + 1064);
        project.m_nLimMin.y = *(double*)((byte*)source + 1072);
        project.m_nLimMax.x = *(double*)((byte*)source + 1080);
        project.m_nLimMax.y = *(double*)((byte*)source + 1088);
        project.m_nUCSXDir.x = *(double*)((byte*)source + 1096);
        project.m_nUCSXDir.y = *(double*)((byte*)source + 1104);
        project.m_nUCSYDir.x = *(double*)((byte*)source + 1112);
        project.m_nUCSYDir.y = *(double*)((byte*)source + 1120);
        project.m_rgbBackColor = (uint)(*(int*)((byte*)source + 1128));
        project.m_szDrawingUnit = ToManagedString((TextField*)((byte*)source + 1132));
        // The view points at 1392 to 1416 are read only when the leading int is at least 4. Below
        // that, m_rogWidoku1 and m_rogWidoku2 keep whatever the managed object already held.
        if (*(int*)source >= 4)
        {
            project.m_rogWidoku1.x = *(double*)((byte*)source + 1392);
            project.m_rogWidoku1.y = *(double*)((byte*)source + 1400);
            project.m_rogWidoku2.x = *(double*)((byte*)source + 1408);
            project.m_rogWidoku2.y = *(double*)((byte*)source + 1416);
        }
    }

    /// <summary>
    /// Layer ident at 4, name at 8, flags at 264 and color number at 268. The later fields depend
    /// on the leading int.
    /// </summary>
    internal static unsafe void ReadLayer(IER_LAYER layer, LayerRecord* source)
    {
        layer.m_nIdent = *(int*)((byte*)source + 4);
        layer.m_szName = ToManagedString((TextField*)((byte*)source + 8));
        layer.flags = *(int*)((byte*)source + 264);
        layer.colorNumber = *(int*)((byte*)source + 268);
        // noplot is read only from records whose leading int is at least 3, and
        // m_bNieprzezroczysta only from those at 4 or more.
        if (*(int*)source >= 3)
        {
            layer.noplot = *(int*)((byte*)source + 272);
        }
        if (*(int*)source >= 4)
        {
            // Only an exact 1 counts as true; any other non-zero value gives false.
            layer.m_bNieprzezroczysta = *(int*)((byte*)source + 276) == 1;
        }
    }

    /// <summary>
    /// Shares the object header used by arcs and ellipses: ident at 4, layer at 8, group at 12,
    /// fill at 16, name at 20 and the edge at 280. Line-specific points start at 304.
    /// </summary>
    internal static unsafe void ReadLine(IER_LINE line, InlineLineRecord* source, Dictionary<int, IER_EDGE_STYLE> edgeStyleDict)
    {
        line.m_nIdent = *(int*)((byte*)source + 4);
        line.m_nIdLayer = *(int*)((byte*)source + 8);
        line.m_nIdFill = *(int*)((byte*)source + 16);
        line.m_nIdGroup = *(int*)((byte*)source + 12);
        line.m_szName = ToManagedString((TextField*)((byte*)source + 20));
        ReadEdge(line.m_Edge, (EdgeRecord*)((byte*)source + 280), edgeStyleDict);
        line.m_ptBeg.x = *(double*)((byte*)source + 304);
        line.m_ptBeg.y = *(double*)((byte*)source + 312);
        line.m_ptEnd.x = *(double*)((byte*)source + 320);
        line.m_ptEnd.y = *(double*)((byte*)source + 328);
        // Always builds exactly two extra points, taken from offsets 336 and 352.
        line.m_pNextPt = new IER_POINT[2];
        line.m_pNextPt[0] = new IER_POINT(*(double*)((byte*)source + 336), *(double*)((byte*)source + 344));
        line.m_pNextPt[1] = new IER_POINT(*(double*)((byte*)source + 352), *(double*)((byte*)source + 360));
        line.m_bClosed = 1;
        line.m_dHeight = *(double*)((byte*)source + 368);
    }

    /// <summary>
    /// A line record is 360 bytes. It starts with a pointer to its own ANSI text, followed by an
    /// embedded font record at offset 8, the start and end points at 320 and 336, and the new-line
    /// flag at 352.
    /// </summary>
    internal static unsafe void ReadTextLine(IER_TEXT_L textLine, TextLineRecord* source)
    {
        // This overload follows the pointer stored at offset 0, while the TextField overload reads
        // characters in place.
        textLine.m_pText = ToManagedString((sbyte**)source);
        ReadFont(textLine.m_Font, (FontRecord*)((byte*)source + 8));
        textLine.m_ptBeg.x = *(double*)((byte*)source + 320);
        textLine.m_ptBeg.y = *(double*)((byte*)source + 328);
        textLine.m_ptEnd.x = *(double*)((byte*)source + 336);
        textLine.m_ptEnd.y = *(double*)((byte*)source + 344);
        textLine.m_bNewLine = *(int*)((byte*)source + 352);
    }

    /// <summary>
    /// Header fields are read first. The lines come from the array pointer at 276 and the count at
    /// 280, the same fields FreeTextLines releases.
    /// </summary>
    internal static unsafe void ReadText(IER_TEXT text, TextRecord* source)
    {
        text.m_nIdent = *(int*)((byte*)source + 4);
        text.m_nIdLayer = *(int*)((byte*)source + 8);
        text.m_nIdGroup = *(int*)((byte*)source + 12);
        text.m_nIdFill = *(int*)((byte*)source + 272);
        text.m_nMultiline = (IER_TEXT.MultiLine)(*(int*)((byte*)source + 296));
        text.m_szName = ToManagedString((TextField*)((byte*)source + 16));
        int count = *(int*)((byte*)source + 280);
        // With a count of zero or less, m_pText is not assigned, so it keeps its previous value.
        if (count > 0)
        {
            text.m_pText = new IER_TEXT_L[count];
            int offset = 0;
            for (int index = 0; index < *(int*)((byte*)source + 280); index++)
            {
                text.m_pText[index] = new IER_TEXT_L();
                // Each line is read from array + offset, stepping 360 bytes, and gets a fresh
                // IER_TEXT_L.
                ReadTextLine(text.m_pText[index], (TextLineRecord*)(offset + *(int*)((byte*)source + 276)));
                offset += 360;
            }
        }
        text.m_nHorzAlignment = *(int*)((byte*)source + 292);
        text.m_nVertAlignment = *(int*)((byte*)source + 288);
    }

    /// <summary>
    /// Arc fields follow the shared header: centre at 304, start at 320, end at 336, the two
    /// closing flags at 352 and 356, and height at 360.
    /// </summary>
    internal static unsafe void ReadArc(IER_ARC arc, ArcRecord* source, Dictionary<int, IER_EDGE_STYLE> edgeStyleDict)
    {
        arc.m_nIdent = *(int*)((byte*)source + 4);
        arc.m_nIdLayer = *(int*)((byte*)source + 8);
        arc.m_nIdFill = *(int*)((byte*)source + 16);
        arc.m_nIdGroup = *(int*)((byte*)source + 12);
        ReadEdge(arc.m_Edge, (EdgeRecord*)((byte*)source + 280), edgeStyleDict);
        arc.m_szName = ToManagedString((TextField*)((byte*)source + 20));
        arc.m_ptC.x = *(double*)((byte*)source + 304);
        arc.m_ptC.y = *(double*)((byte*)source + 312);
        arc.m_ptBeg.x = *(double*)((byte*)source + 320);
        arc.m_ptBeg.y = *(double*)((byte*)source + 328);
        arc.m_ptEnd.x = *(double*)((byte*)source + 336);
        arc.m_ptEnd.y = *(double*)((byte*)source + 344);
        arc.m_bClosedByChord = *(int*)((byte*)source + 352);
        arc.m_bClosedByRadius = *(int*)((byte*)source + 356);
        arc.m_dHeight = *(double*)((byte*)source + 360);
        // The z-axis pointer at 368 is read only when the leading int is at least 2. Otherwise
        // m_zAxis is left as it was.
        if (*(int*)source >= 2)
        {
            arc.m_zAxis = ReadPoint3D((Point3DRecord*)(*(int*)((byte*)source + 368)));
        }
    }

    /// <summary>
    /// A fill line record is 64 bytes: start and end points at 0 to 24, the angle at 32 and an
    /// embedded edge at 40. ReadFillLine reads the same layout.
    /// </summary>
    internal static unsafe void WriteFillLine(FillLineRecord* target, IER_FILL_L fillLine)
    {
        *(double*)((byte*)target + 32) = fillLine.m_dAngle;
        ToNative((EdgeRecord*)((byte*)target + 40), fillLine.m_Edge);
        *(double*)target = fillLine.m_ptBeg.x;
        *(double*)((byte*)target + 8) = fillLine.m_ptBeg.y;
        *(double*)((byte*)target + 16) = fillLine.m_ptEnd.x;
        *(double*)((byte*)target + 24) = fillLine.m_ptEnd.y;
    }

    internal static unsafe void ReadFillLine(IER_FILL_L fillLine, FillLineRecord* source, Dictionary<int, IER_EDGE_STYLE> edgeStyleDict)
    {
        fillLine.m_dAngle = *(double*)((byte*)source + 32);
        ReadEdge(fillLine.m_Edge, (EdgeRecord*)((byte*)source + 40), edgeStyleDict);
        fillLine.m_ptBeg.x = *(double*)source;
        fillLine.m_ptBeg.y = *(double*)((byte*)source + 8);
        fillLine.m_ptEnd.x = *(double*)((byte*)source + 16);
        fillLine.m_ptEnd.y = *(double*)((byte*)source + 24);
    }

    /// <summary>
    /// Unlike the other records, the ident is at offset 0, with the name right after it at 4. The
    /// offsets are read from 264, 272 and 280 in the order X, Y, X2.
    /// </summary>
    internal static unsafe void ReadFillObject(IER_FILL_O fillObject, FillObjectRecord* source)
    {
        fillObject.m_nIdent = *(int*)source;
        fillObject.m_OffsX = *(double*)((byte*)source + 264);
        fillObject.m_OffsX2 = *(double*)((byte*)source + 280);
        fillObject.m_OffsY = *(double*)((byte*)source + 272);
        fillObject.m_szName = ToManagedString((TextField*)((byte*)source + 4));
    }

    /// <summary>
    /// Line records come from the array pointer at 528 with the count at 532, 64 bytes apart.
    /// Color, type, angle, scale and joined flag follow from offset 540.
    /// </summary>
    internal static unsafe void ReadFill(IER_FILL fill, FillRecord* source, Dictionary<int, IER_EDGE_STYLE> edgeStyleDict)
    {
        fill.m_nIdent = *(int*)((byte*)source + 4);
        fill.m_nIdLayer = *(int*)((byte*)source + 8);
        fill.m_nIdGroup = *(int*)((byte*)source + 12);
        fill.m_szName = ToManagedString((TextField*)((byte*)source + 16));
        fill.m_szStyle = ToManagedString((TextField*)((byte*)source + 272));
        int count = *(int*)((byte*)source + 532);
        if (count > 0)
        {
            fill.m_pLines = new IER_FILL_L[count];
        }
        else
        {
            fill.m_pLines = null;
        }
        int offset = 0;
        // When the count is zero or less the loop does not run, so the null m_pLines set above is
        // never indexed.
        for (int index = 0; index < *(int*)((byte*)source + 532); index++)
        {
            fill.m_pLines[index] = new IER_FILL_L();
            ReadFillLine(fill.m_pLines[index], (FillLineRecord*)(*(int*)((byte*)source + 528) + offset), edgeStyleDict);
            offset += 64;
        }
        fill.m_rgbColor = (uint)(*(int*)((byte*)source + 540));
        int fillType = *(int*)((byte*)source + 544);
        // Only 0, 2 and 3 are kept as stored. Any other value, such as 5 or -1, becomes 1 before
        // the cast to IER_FILLTYPE.
        if (fillType != 0 && fillType != 2 && fillType != 3)
        {
            fillType = 1;
        }
        fill.m_fillType = (IER_FILLTYPE)fillType;
        fill.m_dGlobAngle = *(double*)((byte*)source + 552);
        // The scale is stored as a 4-byte float and widened to double here.
        fill.m_dScale = *(float*)((byte*)source + 560);
        fill.m_bJoined = *(int*)((byte*)source + 564);
        if (*(int*)source >= 3)
        {
            // m_nieDopasowujKoloruDoTla is true unless the int at 572 is exactly 1.
            // m_przezroczystosc is a single byte at 576.
            fill.m_nieDopasowujKoloruDoTla = *(int*)((byte*)source + 572) != 1;
            fill.m_przezroczystosc = *(byte*)((byte*)source + 576);
        }
        if (*(int*)source >= 4)
        {
            // A non-zero pointer at 580 gives a new IER_FILL_O read from that address. A zero
            // pointer sets m_pObject to null.
            if (*(int*)((byte*)source + 580) != 0)
            {
                IER_FILL_O fillObject = new IER_FILL_O();
                fill.m_pObject = fillObject;
                ReadFillObject(fillObject, (FillObjectRecord*)(*(int*)((byte*)source + 580)));
            }
            else
            {
                fill.m_pObject = null;
            }
            fill.m_nIdentImage = *(int*)((byte*)source + 584);
        }
    }

    /// <summary>
    /// Ellipse fields follow the shared header: centre at 304, start at 320, end at 336 and height
    /// at 352.
    /// </summary>
    internal static unsafe void ReadEllipse(IER_ELLIPSE ellipse, EllipseRecord* source, Dictionary<int, IER_EDGE_STYLE> edgeStyleDict)
    {
        ellipse.m_nIdent = *(int*)((byte*)source + 4);
        ellipse.m_nIdLayer = *(int*)((byte*)source + 8);
        ellipse.m_nIdGroup = *(int*)((byte*)source + 12);
        ellipse.m_nIdFill = *(int*)((byte*)source + 16);
        ellipse.m_szName = ToManagedString((TextField*)((byte*)source + 20));
        ReadEdge(ellipse.m_Edge, (EdgeRecord*)((byte*)source + 280), edgeStyleDict);
        ellipse.m_ptC.x = *(double*)((byte*)source + 304);
        ellipse.m_ptC.y = *(double*)((byte*)source + 312);
        ellipse.m_ptStart.x = *(double*)((byte*)source + 320);
        ellipse.m_ptStart.y = *(double*)((byte*)source + 328);
        ellipse.m_ptEnd.x = *(double*)((byte*)source + 336);
        ellipse.m_ptEnd.y = *(double*)((byte*)source + 344);
        ellipse.m_dHeight = *(double*)((byte*)source + 352);
        // The start and end angles need a leading int of at least 2, and the z-axis pointer at 376
        // needs at least 3. Older records leave those managed fields unchanged.
        if (*(int*)source >= 2)
        {
            ellipse.m_angleStart = *(double*)((byte*)source + 360);
            ellipse.m_angleEnd = *(double*)((byte*)source + 368);
        }
        if (*(int*)source >= 3)
        {
            ellipse.m_zAxis = ReadPoint3D((Point3DRecord*)(*(int*)((byte*)source + 376)));
        }
    }

    /// <summary>
    /// Groups carry only the shared header fields and a name at 16.
    /// </summary>
    internal static unsafe void ReadGroup(IER_GROUP group, GroupRecord* source)
    {
        group.m_nIdent = *(int*)((byte*)source + 4);
        group.m_nIdGroup = *(int*)((byte*)source + 12);
        group.m_nIdLayer = *(int*)((byte*)source + 8);
        group.m_szName = ToManagedString((TextField*)((byte*)source + 16));
    }

    /// <summary>
    /// Token writers put a type code at the start of the header and the payload in the data area.
    /// The progress token is the only one that writes its payload directly, as a single double.
    /// </summary>
    internal static unsafe void WriteProgressToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token)
    {
        *(int*)tokenType = 2;
        *(double*)tokenData = token.elemPostep.m_postep;
    }

    internal static unsafe void WriteProjectToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token)
    {
        *(int*)tokenType = 3;
        // The project token is the only payload converted without an allocations argument.
        ToNative((ProjectRecord*)tokenData, token.elemProject);
    }

    internal static unsafe void WriteLayerToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 4;
        ToNative((LayerRecord*)tokenData, token.elemLayer, allocations);
    }

    internal static unsafe void WriteGroupToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 5;
        ToNative((GroupRecord*)tokenData, token.elemGroup, allocations);
    }

    internal static unsafe void WriteLineToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 6;
        // Code 6. WriteDimLineToken converts the same elemLine into the same record layout,
        // differing only in code 8.
        ToNative((LineRecord*)tokenData, token.elemLine, allocations, true);
    }

    internal static unsafe void WriteDimLineToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 8;
        ToNative((LineRecord*)tokenData, token.elemLine, allocations, true);
    }

    internal static unsafe void WriteMultiLineToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 7;
        // Code 7 uses the multi-line layout, whose color sits at offset 292.
        ToNative((MLineRecord*)tokenData, token.elemMLine, allocations);
    }

    internal static unsafe void WriteEllipseToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 10;
        ToNative((EllipseRecord*)tokenData, token.elemEllipse, allocations);
    }

    internal static unsafe void WriteArcToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 12;
        // Code 12. The arc's z-axis pointer is what InitAllocationInfo later copies into slot 64.
        ToNative((ArcRecord*)tokenData, token.elemArc, allocations);
    }

    internal static unsafe void WriteSplineToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 13;
        ToNative((SplineRecord*)tokenData, token.elemSpline, allocations, true);
    }

    internal static unsafe void WriteTextToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 15;
        // Code 15. The text record holds the line array that ReadText walks and FreeTextLines
        // releases.
        ToNative((TextRecord*)tokenData, token.elemText, allocations, true);
    }

    internal static unsafe void WriteDimensionToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 16;
        ToNative((DimensionRecord*)tokenData, token.elemDim, allocations);
    }

    internal static unsafe void WriteFillToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 17;
        // Code 17. The fill record keeps its line array at 528 and its object pointer at 580.
        ToNative((FillRecord*)tokenData, token.elemFill, allocations);
    }

    internal static unsafe void WriteXLineToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 18;
        ToNative((XLineRecord*)tokenData, token.elemXLine, allocations);
    }

    internal static unsafe void WriteXPointToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 19;
        ToNative((XPointRecord*)tokenData, token.elemXPoint, allocations);
    }

    internal static unsafe void WriteMultiEdgeToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 21;
        ToNative((MultiEdgeRecord*)tokenData, token.elemMultiEdge, allocations);
    }

    internal static unsafe void WriteImageToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 23;
        ToNative((ImageRecord*)tokenData, token.elemImage, allocations, true);
    }

    internal static unsafe void WriteEdgeStyleToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 24;
        // Code 24. The edge style record's segment pointer at 16 is what InitAllocationInfo copies
        // into slot 4.
        ToNative((EdgeStyleRecord*)tokenData, token.elemEdgeStyle, allocations);
    }

    internal static unsafe void WriteInsertToken(TokenHeader* tokenType, TokenData* tokenData, IER_TOKEN token, ReferenceBlock** allocations)
    {
        *(int*)tokenType = 25;
        ToNative((InsertRecord*)tokenData, token.elemInsert, allocations);
    }

    /// <summary>
    /// A ReferenceBlock is 76 bytes. Every 4-byte slot from 0 through 68 is zeroed, while the list
    /// link at 72 is cleared only when clearNext is true, so a false argument keeps the block in
    /// its chain.
    /// </summary>
    internal static unsafe void ClearAllocationInfo(ReferenceBlock* info, [MarshalAs(UnmanagedType.U1)] bool clearNext)
    {
        *(int*)info = 0;
        *(int*)((byte*)info + 4) = 0;
        *(int*)((byte*)info + 8) = 0;
        *(int*)((byte*)info + 12) = 0;
        *(int*)((byte*)info + 16) = 0;
        *(int*)((byte*)info + 20) = 0;
        *(int*)((byte*)info + 24) = 0;
        *(int*)((byte*)info + 28) = 0;
        *(int*)((byte*)info + 32) = 0;
        *(int*)((byte*)info + 36) = 0;
        *(int*)((byte*)info + 40) = 0;
        *(int*)((byte*)info + 44) = 0;
        *(int*)((byte*)info + 52) = 0;
        *(int*)((byte*)info + 48) = 0;
        *(int*)((byte*)info + 56) = 0;
        if (clearNext)
        {
            *(int*)((byte*)info + 72) = 0;
        }
        *(int*)((byte*)info + 60) = 0;
        *(int*)((byte*)info + 64) = 0;
        *(int*)((byte*)info + 68) = 0;
    }

    /// <summary>
    /// Every InitAllocationInfo overload clears the whole block, link included, before copying a
    /// record's pointers into fixed slots. Blocks must be linked into a list after this call.
    /// </summary>
    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info)
    {
        ClearAllocationInfo(info, true);
        return info;
    }

    /// <summary>
    /// Line records supply slots 0 and 4 from offsets 340 and 344, and slot 64 from offset 360.
    /// </summary>
    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, LineRecord* source)
    {
        ClearAllocationInfo(info, true);
        *(int*)info = *(int*)((byte*)source + 340);
        *(int*)((byte*)info + 4) = *(int*)((byte*)source + 344);
        *(int*)((byte*)info + 64) = *(int*)((byte*)source + 360);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, MLineRecord* source)
    {
        // Multi-line records fill slots 8, 12 and 16, taken from offsets 280, 276 and 288 in that
        // order.
        ClearAllocationInfo(info, true);
        *(int*)((byte*)info + 8) = *(int*)((byte*)source + 280);
        *(int*)((byte*)info + 12) = *(int*)((byte*)source + 276);
        *(int*)((byte*)info + 16) = *(int*)((byte*)source + 288);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, SplineRecord* source)
    {
        // Spline records fill slots 20 and 24, plus slot 64, which lines, arcs and ellipses also
        // use.
        ClearAllocationInfo(info, true);
        *(int*)((byte*)info + 20) = *(int*)((byte*)source + 304);
        *(int*)((byte*)info + 24) = *(int*)((byte*)source + 308);
        *(int*)((byte*)info + 64) = *(int*)((byte*)source + 336);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, TextRecord* source)
    {
        // Slot 28 receives the line array pointer and slot 32 the line count, the same pair
        // FreeTextLines reads at 276 and 280.
        ClearAllocationInfo(info, true);
        *(int*)((byte*)info + 28) = *(int*)((byte*)source + 276);
        *(int*)((byte*)info + 32) = *(int*)((byte*)source + 280);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, DimensionRecord* source)
    {
        ClearAllocationInfo(info, true);
        *(int*)((byte*)info + 36) = *(int*)((byte*)source + 168);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, FillRecord* source)
    {
        // Slot 40 holds the fill's line array and slot 44 its fill object pointer.
        ClearAllocationInfo(info, true);
        *(int*)((byte*)info + 40) = *(int*)((byte*)source + 528);
        *(int*)((byte*)info + 44) = *(int*)((byte*)source + 580);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, MultiEdgeRecord* source)
    {
        // Multi-edge records fill slots 52, 48 and 56 from offsets 276, 284 and 288.
        ClearAllocationInfo(info, true);
        *(int*)((byte*)info + 52) = *(int*)((byte*)source + 276);
        *(int*)((byte*)info + 48) = *(int*)((byte*)source + 284);
        *(int*)((byte*)info + 56) = *(int*)((byte*)source + 288);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, ImageRecord* source)
    {
        ClearAllocationInfo(info, true);
        *(int*)((byte*)info + 60) = *(int*)((byte*)source + 348);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, ArcRecord* source)
    {
        ClearAllocationInfo(info, true);
        *(int*)((byte*)info + 64) = *(int*)((byte*)source + 368);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, EllipseRecord* source)
    {
        ClearAllocationInfo(info, true);
        *(int*)((byte*)info + 64) = *(int*)((byte*)source + 376);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, EdgeStyleRecord* source)
    {
        // Slot 4 receives the segment array pointer that ReadEdgeStyle copies from. Line records
        // also use slot 4.
        ClearAllocationInfo(info, true);
        *(int*)((byte*)info + 4) = *(int*)((byte*)source + 16);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, LayerRecord* source)
    {
        // Layer, XLine, XPoint and Group records contribute no pointers, so their blocks stay all
        // zero.
        ClearAllocationInfo(info, true);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, XLineRecord* source)
    {
        ClearAllocationInfo(info, true);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, XPointRecord* source)
    {
        ClearAllocationInfo(info, true);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, GroupRecord* source)
    {
        ClearAllocationInfo(info, true);
        return info;
    }

    internal static unsafe ReferenceBlock* InitAllocationInfo(ReferenceBlock* info, InsertRecord* source)
    {
        // Insert records are the only ones that use slot 68.
        ClearAllocationInfo(info, true);
        *(int*)((byte*)info + 68) = *(int*)((byte*)source + 280);
        return info;
    }

    /// <summary>
    /// Returns the buffer's pointer and zeroes the stored one, so the caller now holds the memory
    /// and the buffer no longer refers to it.
    /// </summary>
    internal static unsafe sbyte* DetachCharBuffer(AnsiBuffer* buffer)
    {
        int pointer = *(int*)buffer;
        *(int*)buffer = 0;
        return (sbyte*)pointer;
    }

    internal static unsafe sbyte* GetCharBuffer(AnsiBuffer* buffer)
    {
        return (sbyte*)(*(int*)buffer);
    }

    internal static unsafe void FreeCharBuffer(AnsiBuffer* buffer)
    {
        FreeArray((void*)(*(int*)buffer));
    }

    /// <summary>
    /// The pointer from AllocateArray is kept as a 4-byte value in the buffer's first field.
    /// </summary>
    internal static unsafe AnsiBuffer* CreateCharBuffer(AnsiBuffer* buffer, uint size)
    {
        *(int*)buffer = (int)AllocateArray(size);
        return buffer;
    }

    internal static unsafe char* GetWideCharBuffer(WideBuffer* buffer)
    {
        return (char*)(*(int*)buffer);
    }

    internal static unsafe void FreeWideCharBuffer(WideBuffer* buffer)
    {
        FreeArray((void*)(*(int*)buffer));
    }

    /// <summary>
    /// The count is in UTF-16 units and is doubled to bytes; for example, 6 units request 12 bytes.
    /// </summary>
    internal static unsafe WideBuffer* CreateWideCharBuffer(WideBuffer* buffer, uint count)
    {
        uint size;
        // Doubling a count above int.MaxValue would overflow 32 bits and wrap to a small size, so
        // uint.MaxValue is requested instead.
        if (count <= int.MaxValue)
        {
            size = count << 1;
        }
        else
        {
            size = uint.MaxValue;
        }
        *(int*)buffer = (int)AllocateArray(size);
        return buffer;
    }

    /// <summary>
    /// Reads characters stored directly in the field, as with names and other fixed text fields. A
    /// null field pointer returns null, and an empty field reaches FromAnsi with length 0.
    /// </summary>
    internal static unsafe string ToManagedString(TextField* text)
    {
        if (text == null)
        {
            return null;
        }
        sbyte* end = (sbyte*)text;
        while (*end != 0)
        {
            end++;
        }
        int length = (int)(end - (sbyte*)text);
        return FromAnsi((sbyte*)text, (uint)length);
    }

    /// <summary>
    /// Follows the pointer held in the field instead of reading in place. A zero pointer returns
    /// null, not an empty string.
    /// </summary>
    internal static unsafe string ToManagedString(sbyte** textField)
    {
        sbyte* text = (sbyte*)(*(int*)textField);
        if (text == null)
        {
            return null;
        }
        sbyte* end = text;
        while (*end != 0)
        {
            end++;
        }
        int length = (int)(end - text);
        return FromAnsi(text, (uint)length);
    }

    internal static unsafe string ToManagedString(OwnerTag context, sbyte* text)
    {
        if (text == null)
        {
            return null;
        }
        sbyte* end = text;
        while (*end != 0)
        {
            end++;
        }
        int length = (int)(end - text);
        return FromAnsi(text, (uint)length);
    }

    /// <summary>
    /// Sets the first int to 1 and the next two to 0.
    /// </summary>
    internal static unsafe void InitDescriptor(StateTriple* descriptor)
    {
        *(int*)descriptor = 1;
        *(int*)((byte*)descriptor + 4) = 0;
        *(int*)((byte*)descriptor + 8) = 0;
    }

    internal static void ResetFlag()
    {
        ph = false;
    }

    /// <summary>
    /// Walks the list through the link at offset 72, releasing each record's buffers first and then
    /// the 76-byte record. The link is read before the record is freed, because it cannot be read
    /// afterwards. ReferenceList is always null on return.
    /// </summary>
    internal static unsafe void FreeAllocationList()
    {
        if (ReferenceList != null)
        {
            ReferenceBlock* next;
            do
            {
                FreeReferences(ReferenceList);
                next = (ReferenceBlock*)(*(int*)((byte*)ReferenceList + 72));
                FreeSized(ReferenceList, 76u);
                ReferenceList = next;
            }
            while (next != null);
        }
        ReferenceList = null;
    }

    /// <summary>
    /// Any block chain left from an earlier call is released first, so memory tracked there does
    /// not outlive this call.
    /// </summary>
    internal static unsafe ConvertResult ConvertToken(TokenHeader* tokenType, TokenData** tokenData)
    {
        FreeAllocationList();
        try
        {
            return WriteNextToken(tokenType, tokenData);
        }
        catch (Exception ex)
        {
            // An exception from WriteNextToken is shown in a modal message box with an error icon
            // and becomes ConversionFailed instead of propagating.
            MessageBox.Show(ex.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return ConvertResult.ConversionFailed;
        }
    }

    internal static void Shutdown()
    {
        // Globals is torn down first, and the allocation chain is released after it.
        Globals.Destroy();
        FreeAllocationList();
    }

    /// <summary>
    /// Reads a pointer-held ANSI string. A zero pointer gives null; otherwise the text up to its
    /// terminating zero goes to FromAnsi.
    /// </summary>
    internal static unsafe string FieldToManagedString(sbyte** textField)
    {
        sbyte* text = (sbyte*)(*(int*)textField);
        if (text == null)
        {
            return null;
        }
        sbyte* end = text;
        while (*end != 0)
        {
            end++;
        }
        int length = (int)(end - text);
        return FromAnsi(text, (uint)length);
    }
}
