/*
 * Copies CAD data between managed IE_TYPES objects and native records that are read and written at
 * fixed byte offsets. It also wraps Win32 and C-runtime calls for text conversion and memory.
 * ToManaged overloads fill a managed object field by field and recurse into nested edge, font and
 * text-line records. The Fill*Token methods write a numeric type code into a token header and pack
 * the managed element into the parameter buffer through ToNative. InitReferences copies pointer
 * fields of a packed record into a 19-int reference block; slot 18 links blocks into the
 * ReferenceList chain, which FreeAllocations walks and frees. Several records begin with an int
 * that decides whether later fields are read (checked against 2, 3 or 4).
 */
namespace ImpCad_CLR;

using ImpCadCs;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    [DllImport("KERNEL32.dll", EntryPoint = "WideCharToMultiByte", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int WideToMultiByte(uint codePage, uint flags, char* wideText, int wideLength, sbyte* text, int length, sbyte* defaultChar, int* usedDefaultChar);

    [DllImport("msvcrt.dll", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* AllocateArray(uint size);

    [DllImport("VCRUNTIME140.dll", EntryPoint = "??3@YAXPAX@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void Delete(void* memory);

    /// <summary>
    /// GetWideLength and ConvertToWide both use this call. Given a null output buffer and zero
    /// output length, it returns the number of wide chars needed instead of writing them.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "MultiByteToWideChar", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int MultiByteToWide(uint codePage, uint flags, sbyte* text, int length, char* wideText, int wideLength);

    [DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void DeleteSized(void* memory, uint size);

    [DllImport("VCRUNTIME140.dll", EntryPoint = "??R@YAXAAVexception@@ABV0@@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void Assign(NativeException* target, NativeException* source);

    [DllImport("CORE_RL.DLL", EntryPoint = "?operator_delete@@YAXPAX@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void Assign(void* target, void* source);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void DeleteArraySized(void* memory, uint size);

    [DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void DeleteArray(void* memory);

    [DllImport("CORE_RL.DLL", EntryPoint = "?operator_delete@@YAXPAX@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void Release(NativeException* item);

    [DllImport("VCRUNTIME140.dll", EntryPoint = "?_log10_special@@YAOOH@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int CopyString(sbyte* target, uint targetSize, sbyte* source, uint count);

    [DllImport("msvcrt.dll", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* Allocate(uint size);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* AllocateDefault();

    [DllImport("CORE_RL.DLL", EntryPoint = "?qd@@YAXH@Z", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void NotifyNative(uint code);

    [DllImport("CORE_RL.DLL", EntryPoint = "?ze@@YAXXZ", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ReleaseNative();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void AbortNative();

    /// <summary>
    /// Treats the triple as three consecutive ints and sets them to 1, 0, 0.
    /// </summary>
    internal unsafe static void Reset(StateTriple* state)
    {
        int* ptr = (int*)state;
        *ptr = 1;
        ptr[1] = 0;
        ptr[2] = 0;
    }

    internal unsafe static void DeleteItem(NativeObject* item)
    {
        Delete(item);
    }

    /// <summary>
    /// Forwards to the void* overload and returns target so the call can be chained.
    /// </summary>
    internal unsafe static NativeObject* Assign(NativeObject* target, NativeObject* source)
    {
        Assign((void*)target, (void*)source);
        return target;
    }

    /// <summary>
    /// Copies only the first int of the source; a null source yields 0 rather than a dereference.
    /// </summary>
    internal unsafe static void CopyValue(Ident* target, IdentSource* source)
    {
        *(int*)target = ((source == null) ? 0 : (*(int*)source));
    }

    /// <summary>
    /// Returns the wide-char capacity needed for length ANSI bytes, including one slot for the
    /// terminator. Example: 5 bytes that convert to 5 chars return 6. An empty input returns 1.
    /// </summary>
    internal unsafe static uint GetWideLength(sbyte* text, uint length)
    {
        // The Win32 call takes an int length, so larger values are rejected before the cast could
        // turn them negative.
        if (length > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }
        // The code page is passed as 3. The null output and zero size ask only for the count.
        uint count = (uint)MultiByteToWide(3u, 0u, text, (int)length, null, 0);
        // A zero count is a failure only when there was input; zero bytes legitimately convert to
        // zero chars.
        if (count == 0 && length != 0)
        {
            throw new ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
        }
        return count + 1;
    }

    /// <summary>
    /// Converts into a buffer sized by GetWideLength and terminates it. Example: targetLength 6
    /// with 5 bytes writes 5 chars, then sets target[5] to '\0'.
    /// </summary>
    internal unsafe static void ConvertToWide(char* target, uint targetLength, sbyte* text, uint length)
    {
        if (targetLength <= int.MaxValue && length <= int.MaxValue)
        {
            uint written = (uint)MultiByteToWide(3u, 0u, text, (int)length, target, (int)targetLength);
            // written must be below targetLength to leave room for the terminator. A zero result
            // is accepted only for a one-slot buffer, which then holds just the empty string.
            if (written < targetLength && (written != 0 || targetLength == 1))
            {
                target[written] = '\0';
                return;
            }
            throw new ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
        }
        throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
    }

    internal static void ClearFlag()
    {
        ph = false;
    }

    /// <summary>
    /// Walks the ReferenceList chain, releasing each block's references and then the block itself,
    /// and leaves the list empty.
    /// </summary>
    internal unsafe static void FreeAllocations()
    {
        if (ReferenceList != null)
        {
            ReferenceBlock* next;
            do
            {
                // The block's referenced memory is handled before the block is freed, while its
                // slots are still readable.
                FreeReferences(ReferenceList);
                // The next link sits at offset 72 (slot 18). It is read before DeleteSized
                // releases the block, because reading it afterwards would touch freed memory.
                next = *(ReferenceBlock**)((byte*)ReferenceList + 72);
                // 76 bytes is the full block: 19 ints, slots 0 to 18.
                DeleteSized(ReferenceList, 76u);
                ReferenceList = next;
            }
            while (next != null);
        }
        // Runs on the empty-list path too, so the field is null after every call.
        ReferenceList = null;
    }

    /// <summary>
    /// Disposes the current receiver, clears the holder, forces a collection and then frees the
    /// native reference blocks. The blocks go last, after the receiver is gone.
    /// </summary>
    internal static void ReleaseReceiver()
    {
        if (ReceiverHolder.Receiver != null)
        {
            ((IDisposable)ReceiverHolder.Receiver).Dispose();
        }
        ReceiverHolder.Receiver = null;
        GC.Collect();
        FreeAllocations();
    }

    /// <summary>
    /// Hands ownership of the text to the caller. The slot is nulled, so a later Free on this
    /// buffer passes null to free, which does nothing.
    /// </summary>
    internal unsafe static sbyte* Detach(AnsiBuffer* buffer)
    {
        sbyte* text = *(sbyte**)buffer;
        *(sbyte**)buffer = null;
        return text;
    }

    internal unsafe static sbyte* Get(AnsiBuffer* buffer)
    {
        return *(sbyte**)buffer;
    }

    internal unsafe static void Free(AnsiBuffer* buffer)
    {
        DeleteArray(*(void**)buffer);
    }

    /// <summary>
    /// Stores the malloc result in the buffer's first pointer slot; Get and Free read that same
    /// slot.
    /// </summary>
    internal unsafe static AnsiBuffer* Allocate(AnsiBuffer* buffer, uint size)
    {
        *(void**)buffer = AllocateArray(size);
        return buffer;
    }

    internal unsafe static char* Get(WideBuffer* buffer)
    {
        return *(char**)buffer;
    }

    internal unsafe static void Free(WideBuffer* buffer)
    {
        DeleteArray(*(void**)buffer);
    }

    /// <summary>
    /// length counts wide chars, so the byte size is length * 2. Example: 6 chars become 12 bytes.
    /// </summary>
    internal unsafe static WideBuffer* Allocate(WideBuffer* buffer, uint length)
    {
        uint size;
        if (length <= int.MaxValue)
        {
            size = length << 1;
        }
        else
        {
            // Above int.MaxValue the shift would drop the top bit and ask for a wrapped, too-small
            // size. Requesting uint.MaxValue instead makes the allocation fail rather than come
            // back undersized.
            size = uint.MaxValue;
        }
        *(void**)buffer = AllocateArray(size);
        return buffer;
    }

    /// <summary>
    /// Dereferences once to reach the text and returns null for a null pointer. It measures up to
    /// the zero byte and passes that byte count, without the terminator, to FromAnsi.
    /// </summary>
    internal unsafe static string ToManagedString(sbyte** source)
    {
        sbyte* text = *source;
        if (text == null)
        {
            return null;
        }
        sbyte* end = text;
        while (*end != 0)
        {
            end++;
        }
        return FromAnsi(text, (uint)(end - text));
    }

    /// <summary>
    /// The owner argument is not used; the result depends only on text.
    /// </summary>
    internal unsafe static string ToManagedString(OwnerTag owner, sbyte* text)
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
        return FromAnsi(text, (uint)(end - text));
    }

    /// <summary>
    /// Stores the color at offset 4 and sets the byte at offset 16 to 1. GetColor reads the color
    /// back without looking at that byte.
    /// </summary>
    internal unsafe static void SetColor(EdgeRecord* edge, uint color)
    {
        *(int*)((byte*)edge + 4) = (int)color;
        *((sbyte*)edge + 16) = 1;
    }

    internal unsafe static uint GetColor(EdgeRecord* edge)
    {
        return (uint)(*(int*)((byte*)edge + 4));
    }

    /// <summary>
    /// Clamps the limit to 1 to 20 and stores it as a 6-bit code in bits 10 to 15 of the first
    /// short. Example: 5.0 gives (4 * 65 / 20) + 1 = 14. 20.0 gives 62.75, truncated to 62, which
    /// still fits in 6 bits.
    /// </summary>
    internal unsafe static void SetMiterLimit(EdgeRecord* edge, double limit)
    {
        if (limit < 1.0)
        {
            limit = 1.0;
        }
        else if (limit > 20.0)
        {
            limit = 20.0;
        }
        else if (limit == 10.0)
        {
            *(short*)edge = (short)(*(ushort*)edge & 0x3FF);
            return;
        }
        *(short*)edge = (short)((int)((limit - 1.0) * 65.0 / 20.0 + 1.0) << 10 | (*(ushort*)edge & 0x3FF));
    }

    /// <summary>
    /// Inverse of SetMiterLimit, but the truncation when storing loses precision. Example: stored
    /// 14 reads back (14 - 1) * 20 / 65 + 1 = 5.0, for 5.0 and 5.2 alike.
    /// </summary>
    internal unsafe static double GetMiterLimit(EdgeRecord* edge)
    {
        double limit;
        // Takes the top 6 bits; code 0 means the default of 10 rather than a computed value.
        ushort code = (ushort)(*(ushort*)edge >> 10);
        if (code != 0)
        {
            limit = (code - 1) * 20.0 / 65.0 + 1.0;
        }
        else
        {
            limit = 10.0;
        }
        return limit;
    }

    /// <summary>
    /// Same pattern as the edge overload, but the color is at offset 268 and the byte set to 1 is
    /// at offset 304.
    /// </summary>
    internal unsafe static void SetColor(FontRecord* font, uint color)
    {
        *(int*)((byte*)font + 268) = (int)color;
        *((sbyte*)font + 304) = 1;
    }

    internal unsafe static uint GetColor(FontRecord* font)
    {
        return (uint)(*(int*)((byte*)font + 268));
    }

    /// <summary>
    /// Releases the text pointer held in the first slot of a text-line record and nulls it so a
    /// repeat call does nothing.
    /// </summary>
    internal unsafe static void ClearText(TextLineRecord* line)
    {
        void* text = *(void**)line;
        if (text != null)
        {
            DeleteSized(text, 1u);
        }
        *(void**)line = null;
    }

    /// <summary>
    /// Text-line records form an array of 360-byte entries, with its pointer at offset 276 and its
    /// count at 280. A null array pointer means there is nothing to release.
    /// </summary>
    internal unsafe static void ClearSymbols(TextRecord* text)
    {
        if (*(byte**)((byte*)text + 276) == null)
        {
            return;
        }
        // The count is re-read from the record on each pass rather than cached.
        for (int i = 0; i < *(int*)((byte*)text + 280); i++)
        {
            void** line = (void**)(*(byte**)((byte*)text + 276) + i * 360);
            void* value = *line;
            if (value != null)
            {
                DeleteSized(value, 1u);
            }
            *line = null;
        }
        // After each line's text is freed, the array itself is freed. The pointer and count are
        // zeroed so a later call returns early.
        DeleteArray(*(void**)((byte*)text + 276));
        *(void**)((byte*)text + 276) = null;
        *(int*)((byte*)text + 280) = 0;
    }

    /// <summary>
    /// Fill color is at offset 540, with the byte at 568 set to 1 beside it.
    /// </summary>
    internal unsafe static void SetColor(FillRecord* fill, uint color)
    {
        *(int*)((byte*)fill + 540) = (int)color;
        *((sbyte*)fill + 568) = 1;
    }

    internal unsafe static uint GetColor(FillRecord* fill)
    {
        return (uint)(*(int*)((byte*)fill + 540));
    }

    /// <summary>
    /// MLine color is at offset 292, with the byte at 312 set to 1 beside it.
    /// </summary>
    internal unsafe static void SetColor(MLineRecord* mline, uint color)
    {
        *(int*)((byte*)mline + 292) = (int)color;
        *((sbyte*)mline + 312) = 1;
    }

    internal unsafe static uint GetColor(MLineRecord* mline)
    {
        return (uint)(*(int*)((byte*)mline + 292));
    }

    /// <summary>
    /// The project background color is at offset 1128, with the byte at 1388 set to 1 beside it.
    /// </summary>
    internal unsafe static void SetBackColor(ProjectRecord* project, uint color)
    {
        *(int*)((byte*)project + 1128) = (int)color;
        *((sbyte*)project + 1388) = 1;
    }

    internal unsafe static uint GetBackColor(ProjectRecord* project)
    {
        return (uint)(*(int*)((byte*)project + 1128));
    }

    /// <summary>
    /// Writes source into target only when target is empty, meaning its first byte is zero.
    /// Otherwise the existing text is kept untouched.
    /// </summary>
    internal unsafe static void CopyIfEmpty(sbyte* target, uint targetSize, sbyte* source)
    {
        if (*target == 0)
        {
            sbyte* ptr = source;
            // The length is measured up to the terminator. An empty source gives length 0, and
            // only that length, not the terminator, is passed along with the target's capacity.
            if (*source != 0)
            {
                do
                {
                    ptr++;
                }
                while (*ptr != 0);
            }
            int length = (int)(ptr - source);
            CopyString(target, targetSize, source, (uint)length);
        }
    }

    /// <summary>
    /// A point record is two consecutive doubles, x then y.
    /// </summary>
    internal unsafe static void ToNative(PointRecord* target, IE_TYPES.IER_POINT point)
    {
        double* ptr = (double*)target;
        *ptr = point.x;
        ptr[1] = point.y;
    }

    internal unsafe static void ToNative(Point3DRecord* target, IE_TYPES.IER_POINT3D point)
    {
        double* ptr = (double*)target;
        *ptr = point.x;
        ptr[1] = point.y;
        ptr[2] = point.z;
    }

    /// <summary>
    /// The default axis (0, 0, 1) and a null axis both produce a null pointer, so only other
    /// directions cost an allocation. Example: (0, 0, -1) allocates 24 bytes for three doubles. The
    /// caller owns that memory.
    /// </summary>
    internal unsafe static Point3DRecord* CreateAxis(IE_TYPES.IER_POINT3D axis)
    {
        if (axis != null)
        {
            if (axis.x != 0.0 || axis.y != 0.0 || axis.z != 1.0)
            {
                Point3DRecord* result = (Point3DRecord*)Allocate(24u);
                double* ptr = (double*)result;
                *ptr = axis.x;
                ptr[1] = axis.y;
                ptr[2] = axis.z;
                return result;
            }
        }
        return null;
    }

    /// <summary>
    /// The inverse of CreateAxis: a null pointer or the stored default (0, 0, 1) reads back as
    /// null, so the default round-trips as null in both directions.
    /// </summary>
    internal unsafe static IE_TYPES.IER_POINT3D ToManagedAxis(Point3DRecord* axis)
    {
        if (axis != null)
        {
            double x = ((double*)axis)[0];
            if (x != 0.0 || ((double*)axis)[1] != 0.0 || ((double*)axis)[2] != 1.0)
            {
                return new IE_TYPES.IER_POINT3D(x, ((double*)axis)[1], ((double*)axis)[2]);
            }
        }
        return null;
    }

    internal unsafe static void ToManaged(IE_TYPES.IER_POINT point, PointRecord* source)
    {
        point.x = *(double*)source;
        point.y = *((double*)source + 1);
    }

    /// <summary>
    /// The font name is an inline text field starting at offset 8 and running up to the charset at
    /// 264. The width factor at 296 follows an 8-byte gap after the int at 288.
    /// </summary>
    internal unsafe static void ToManaged(IE_TYPES.IER_FONT font, FontRecord* source)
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
    /// The low 16 bits of the first short pack three fields: bits 0 to 3 are the style, 4 to 6 the
    /// width type, 7 to 9 the cap style, and 10 to 15 the miter code.
    /// </summary>
    internal unsafe static void ToManaged(IE_TYPES.IER_EDGE edge, EdgeRecord* source, Dictionary<int, IE_TYPES.IER_EDGE_STYLE> edgeStyles)
    {
        edge.m_dblWidth = *(double*)((byte*)source + 8);
        // Shifting left 28 and then right 28 sign-extends the low nibble into the range -8 to 7.
        // Example: nibble 14 (binary 1110) becomes -2.
        edge.m_edgeStyle = (sbyte)(*(short*)source << 28 >> 28);
        edge.m_typWidth = (IE_TYPES.IER_EDGE.TypWidth)(*(ushort*)source >> 4 & 7);
        edge.m_capStyle = (IE_TYPES.IER_EDGE.CapStyle)(*(ushort*)source >> 7 & 7);
        edge.m_rgbColor = (uint)(*(int*)((byte*)source + 4));
        edge.m_miterLimit = GetMiterLimit(source);
        // The extended style is looked up by the unsigned short id at offset 2. With no dictionary
        // or no match it ends up null.
        if (edgeStyles == null || !edgeStyles.TryGetValue(*(ushort*)((byte*)source + 2), out edge.m_edgeStyleEx))
        {
            edge.m_edgeStyleEx = null;
        }
    }

    /// <summary>
    /// The style id is read as an int at offset 4 and keeps only its low 16 bits.
    /// </summary>
    internal unsafe static void ToManaged(IE_TYPES.IER_EDGE_STYLE style, EdgeStyleRecord* source)
    {
        style.m_identStylu = (ushort)(*(int*)((byte*)source + 4));
        // The count at 12 goes with the segment pointer at 16. A zero or negative count leaves the
        // segment array null and never touches the pointer.
        int count = *(int*)((byte*)source + 12);
        if (count > 0)
        {
            style.m_lSegment = new double[count];
            Marshal.Copy((IntPtr)(*(void**)((byte*)source + 16)), style.m_lSegment, 0, *(int*)((byte*)source + 12));
        }
        else
        {
            style.m_lSegment = null;
        }
        // Only the low 3 bits of the short at offset 8 carry the length type.
        style.m_typDlug = (IE_TYPES.IER_EDGE.TypWidth)(*(ushort*)((byte*)source + 8) & 7);
    }

    /// <summary>
    /// Four inline text fields start at offsets 4, 260, 516 and 772, 256 bytes apart. The
    /// coordinate pairs follow as doubles from 1032.
    /// </summary>
    internal unsafe static void ToManaged(IE_TYPES.IER_PROJECT project, ProjectRecord* source)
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
        // The leading int gates fields: the two points at 1392 to 1416 are read only when it is at
        // least 4.
        if (*(int*)source >= 4)
        {
            project.m_rogWidoku1.x = *(double*)((byte*)source + 1392);
            project.m_rogWidoku1.y = *(double*)((byte*)source + 1400);
            project.m_rogWidoku2.x = *(double*)((byte*)source + 1408);
            project.m_rogWidoku2.y = *(double*)((byte*)source + 1416);
        }
    }

    /// <summary>
    /// noplot is read only when the leading int is at least 3, and the flag at 276 only when it is
    /// at least 4.
    /// </summary>
    internal unsafe static void ToManaged(IE_TYPES.IER_LAYER layer, LayerRecord* source)
    {
        layer.m_nIdent = *(int*)((byte*)source + 4);
        layer.m_szName = ToManagedString((TextField*)((byte*)source + 8));
        layer.flags = *(int*)((byte*)source + 264);
        layer.colorNumber = *(int*)((byte*)source + 268);
        if (*(int*)source >= 3)
        {
            layer.noplot = *(int*)((byte*)source + 272);
        }
        if (*(int*)source >= 4)
        {
            // Only the stored value 1 maps to true; any other value gives false.
            layer.m_bNieprzezroczysta = *(int*)((byte*)source + 276) == 1;
        }
    }

    /// <summary>
    /// The header has ident at 4, layer at 8, group at 12 and fill at 16, then the name at 20. The
    /// arc and ellipse records share this layout.
    /// </summary>
    internal unsafe static void ToManaged(IE_TYPES.IER_LINE line, InlineLineRecord* source, Dictionary<int, IE_TYPES.IER_EDGE_STYLE> edgeStyles)
    {
        line.m_nIdent = *(int*)((byte*)source + 4);
        line.m_nIdLayer = *(int*)((byte*)source + 8);
        line.m_nIdFill = *(int*)((byte*)source + 16);
        line.m_nIdGroup = *(int*)((byte*)source + 12);
        line.m_szName = ToManagedString((TextField*)((byte*)source + 20));
        // Edge records take 24 bytes, so the edge at 280 is followed by the first point at 304.
        ToManaged(line.m_Edge, (EdgeRecord*)((byte*)source + 280), edgeStyles);
        line.m_ptBeg.x = *(double*)((byte*)source + 304);
        line.m_ptBeg.y = *(double*)((byte*)source + 312);
        line.m_ptEnd.x = *(double*)((byte*)source + 320);
        line.m_ptEnd.y = *(double*)((byte*)source + 328);
        // The two extra points at offsets 336 to 360 always go into a new two-element array.
        line.m_pNextPt = new IE_TYPES.IER_POINT[2];
        line.m_pNextPt[0] = new IE_TYPES.IER_POINT(*(double*)((byte*)source + 336), *(double*)((byte*)source + 344));
        line.m_pNextPt[1] = new IE_TYPES.IER_POINT(*(double*)((byte*)source + 352), *(double*)((byte*)source + 360));
        // m_bClosed is set to 1 regardless of what the record holds.
        line.m_bClosed = 1;
        line.m_dHeight = *(double*)((byte*)source + 368);
    }

    /// <summary>
    /// The text pointer sits in the first slot and the font record at offset 8. The remaining
    /// fields end before offset 360, the stride ClearSymbols and the text reader step by.
    /// </summary>
    internal unsafe static void ToManaged(IE_TYPES.IER_TEXT_L textLine, TextLineRecord* source)
    {
        textLine.m_pText = ReadText((sbyte**)source);
        ToManaged(textLine.m_Font, (FontRecord*)((byte*)source + 8));
        textLine.m_ptBeg.x = *(double*)((byte*)source + 320);
        textLine.m_ptBeg.y = *(double*)((byte*)source + 328);
        textLine.m_ptEnd.x = *(double*)((byte*)source + 336);
        textLine.m_ptEnd.y = *(double*)((byte*)source + 344);
        textLine.m_bNewLine = *(int*)((byte*)source + 352);
    }

    /// <summary>
    /// Text records put the group at 12 and the name at 16, unlike the line and arc layout, where
    /// the group is at 12 but the name is at 20.
    /// </summary>
    internal unsafe static void ToManaged(IE_TYPES.IER_TEXT text, TextRecord* source)
    {
        text.m_nIdent = *(int*)((byte*)source + 4);
        text.m_nIdLayer = *(int*)((byte*)source + 8);
        text.m_nIdGroup = *(int*)((byte*)source + 12);
        text.m_nIdFill = *(int*)((byte*)source + 272);
        text.m_nMultiline = (IE_TYPES.IER_TEXT.MultiLine)(*(int*)((byte*)source + 296));
        text.m_szName = ToManagedString((TextField*)((byte*)source + 16));
        int symbolCount = *(int*)((byte*)source + 280);
        // With a count of zero or less, m_pText is left as it was rather than being replaced.
        if (symbolCount > 0)
        {
            text.m_pText = new IE_TYPES.IER_TEXT_L[symbolCount];
            for (int i = 0; i < *(int*)((byte*)source + 280); i++)
            {
                text.m_pText[i] = new IE_TYPES.IER_TEXT_L();
                ToManaged(text.m_pText[i], (TextLineRecord*)(*(byte**)((byte*)source + 276) + i * 360));
            }
        }
        text.m_nHorzAlignment = *(int*)((byte*)source + 292);
        text.m_nVertAlignment = *(int*)((byte*)source + 288);
    }

    internal unsafe static void ToManaged(IE_TYPES.IER_ARC arc, ArcRecord* source, Dictionary<int, IE_TYPES.IER_EDGE_STYLE> edgeStyles)
    {
        arc.m_nIdent = *(int*)((byte*)source + 4);
        arc.m_nIdLayer = *(int*)((byte*)source + 8);
        arc.m_nIdFill = *(int*)((byte*)source + 16);
        arc.m_nIdGroup = *(int*)((byte*)source + 12);
        ToManaged(arc.m_Edge, (EdgeRecord*)((byte*)source + 280), edgeStyles);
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
        // The z-axis pointer at 368 is read only when the leading int is at least 2.
        if (*(int*)source >= 2)
        {
            arc.m_zAxis = ToManagedAxis(*(Point3DRecord**)((byte*)source + 368));
        }
    }

    /// <summary>
    /// Fill-line records are 64 bytes: begin and end points at 0 to 24, the angle at 32, and a
    /// 24-byte edge at 40. The stride of 64 in the fill reader matches this.
    /// </summary>
    internal unsafe static void ToNative(FillLineRecord* target, IE_TYPES.IER_FILL_L fillLine)
    {
        *(double*)((byte*)target + 32) = fillLine.m_dAngle;
        ToNative((EdgeRecord*)((byte*)target + 40), fillLine.m_Edge);
        *(double*)target = fillLine.m_ptBeg.x;
        *(double*)((byte*)target + 8) = fillLine.m_ptBeg.y;
        *(double*)((byte*)target + 16) = fillLine.m_ptEnd.x;
        *(double*)((byte*)target + 24) = fillLine.m_ptEnd.y;
    }

    internal unsafe static void ToManaged(IE_TYPES.IER_FILL_L fillLine, FillLineRecord* source, Dictionary<int, IE_TYPES.IER_EDGE_STYLE> edgeStyles)
    {
        fillLine.m_dAngle = *(double*)((byte*)source + 32);
        ToManaged(fillLine.m_Edge, (EdgeRecord*)((byte*)source + 40), edgeStyles);
        fillLine.m_ptBeg.x = *(double*)source;
        fillLine.m_ptBeg.y = *(double*)((byte*)source + 8);
        fillLine.m_ptEnd.x = *(double*)((byte*)source + 16);
        fillLine.m_ptEnd.y = *(double*)((byte*)source + 24);
    }

    /// <summary>
    /// This record has no leading gate int; the ident is at offset 0 and the name at 4. OffsY at
    /// 272 sits between OffsX at 264 and OffsX2 at 280.
    /// </summary>
    internal unsafe static void ToManaged(IE_TYPES.IER_FILL_O fillObject, FillObjectRecord* source)
    {
        fillObject.m_nIdent = *(int*)source;
        fillObject.m_OffsX = *(double*)((byte*)source + 264);
        fillObject.m_OffsX2 = *(double*)((byte*)source + 280);
        fillObject.m_OffsY = *(double*)((byte*)source + 272);
        fillObject.m_szName = ToManagedString((TextField*)((byte*)source + 4));
    }

    internal unsafe static void ToManaged(IE_TYPES.IER_FILL fill, FillRecord* source, Dictionary<int, IE_TYPES.IER_EDGE_STYLE> edgeStyles)
    {
        fill.m_nIdent = *(int*)((byte*)source + 4);
        fill.m_nIdLayer = *(int*)((byte*)source + 8);
        fill.m_nIdGroup = *(int*)((byte*)source + 12);
        fill.m_szName = ToManagedString((TextField*)((byte*)source + 16));
        fill.m_szStyle = ToManagedString((TextField*)((byte*)source + 272));
        // The lines array pointer is at 528 and its count at 532. For a count of zero or less the
        // loop below does not run, so the null array is never indexed.
        int count = *(int*)((byte*)source + 532);
        if (count > 0)
        {
            fill.m_pLines = new IE_TYPES.IER_FILL_L[count];
        }
        else
        {
            fill.m_pLines = null;
        }
        for (int i = 0; i < *(int*)((byte*)source + 532); i++)
        {
            fill.m_pLines[i] = new IE_TYPES.IER_FILL_L();
            ToManaged(fill.m_pLines[i], (FillLineRecord*)(*(byte**)((byte*)source + 528) + i * 64), edgeStyles);
        }
        fill.m_rgbColor = (uint)(*(int*)((byte*)source + 540));
        // Stored codes map as 0 horizontal, 2 horizontal cross, 3 solid. Anything else, including
        // 1, becomes cross.
        switch (*(int*)((byte*)source + 544))
        {
            case 0:
                fill.m_fillType = IE_TYPES.IER_FILLTYPE.IE_FT_HORIZONTAL;
                break;
            case 2:
                fill.m_fillType = IE_TYPES.IER_FILLTYPE.IE_FT_HORIZONTAL_CROSS;
                break;
            case 3:
                fill.m_fillType = IE_TYPES.IER_FILLTYPE.IE_FT_SOLID;
                break;
            default:
                fill.m_fillType = IE_TYPES.IER_FILLTYPE.IE_FT_CROSS;
                break;
        }
        fill.m_dGlobAngle = *(double*)((byte*)source + 552);
        // The scale is stored as a float and widened to double.
        fill.m_dScale = *(float*)((byte*)source + 560);
        fill.m_bJoined = *(int*)((byte*)source + 564);
        if (*(int*)source >= 3)
        {
            // True whenever the stored int is anything other than 1. The transparency is a single
            // byte at 576.
            fill.m_nieDopasowujKoloruDoTla = *(int*)((byte*)source + 572) != 1;
            fill.m_przezroczystosc = *((byte*)source + 576);
        }
        if (*(int*)source >= 4)
        {
            // The object pointer at 580 and the image ident at 584 exist only when the leading int
            // is at least 4. A null pointer clears m_pObject.
            if (*(void**)((byte*)source + 580) != null)
            {
                IE_TYPES.IER_FILL_O pObject = new IE_TYPES.IER_FILL_O();
                fill.m_pObject = pObject;
                ToManaged(pObject, *(FillObjectRecord**)((byte*)source + 580));
            }
            else
            {
                fill.m_pObject = null;
            }
            fill.m_nIdentImage = *(int*)((byte*)source + 584);
        }
    }

    internal unsafe static void ToManaged(IE_TYPES.IER_ELLIPSE ellipse, EllipseRecord* source, Dictionary<int, IE_TYPES.IER_EDGE_STYLE> edgeStyles)
    {
        ellipse.m_nIdent = *(int*)((byte*)source + 4);
        ellipse.m_nIdLayer = *(int*)((byte*)source + 8);
        ellipse.m_nIdGroup = *(int*)((byte*)source + 12);
        ellipse.m_nIdFill = *(int*)((byte*)source + 16);
        ellipse.m_szName = ToManagedString((TextField*)((byte*)source + 20));
        ToManaged(ellipse.m_Edge, (EdgeRecord*)((byte*)source + 280), edgeStyles);
        ellipse.m_ptC.x = *(double*)((byte*)source + 304);
        ellipse.m_ptC.y = *(double*)((byte*)source + 312);
        ellipse.m_ptStart.x = *(double*)((byte*)source + 320);
        ellipse.m_ptStart.y = *(double*)((byte*)source + 328);
        ellipse.m_ptEnd.x = *(double*)((byte*)source + 336);
        ellipse.m_ptEnd.y = *(double*)((byte*)source + 344);
        ellipse.m_dHeight = *(double*)((byte*)source + 352);
        // The angles at 360 and 368 need a leading int of at least 2. The axis pointer at 376
        // needs at least 3.
        if (*(int*)source >= 2)
        {
            ellipse.m_angleStart = *(double*)((byte*)source + 360);
            ellipse.m_angleEnd = *(double*)((byte*)source + 368);
        }
        if (*(int*)source >= 3)
        {
            ellipse.m_zAxis = ToManagedAxis(*(Point3DRecord**)((byte*)source + 376));
        }
    }

    internal unsafe static void ToManaged(IE_TYPES.IER_GROUP group, GroupRecord* source)
    {
        group.m_nIdent = *(int*)((byte*)source + 4);
        group.m_nIdGroup = *(int*)((byte*)source + 12);
        group.m_nIdLayer = *(int*)((byte*)source + 8);
        group.m_szName = ToManagedString((TextField*)((byte*)source + 16));
    }

    /// <summary>
    /// Each Fill*Token method writes a fixed type code into the header's first int and packs the
    /// element into parameters. The progress token stores only its double.
    /// </summary>
    internal unsafe static void FillProgressToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source)
    {
        *(int*)token = 2;
        *(double*)parameters = source.elemPostep.m_postep;
    }

    internal unsafe static void FillProjectToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source)
    {
        *(int*)token = 3;
        // Only the project packer takes no reference-block argument.
        ToNative((ProjectRecord*)parameters, source.elemProject);
    }

    internal unsafe static void FillLayerToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 4;
        ToNative((LayerRecord*)parameters, source.elemLayer, references);
    }

    internal unsafe static void FillGroupToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 5;
        ToNative((GroupRecord*)parameters, source.elemGroup, references);
    }

    internal unsafe static void FillLineToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 6;
        // The line and dim-line packers both use LineRecord and elemLine; only the header code
        // differs, 6 versus 8.
        ToNative((LineRecord*)parameters, source.elemLine, references, true);
    }

    internal unsafe static void FillDimLineToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 8;
        ToNative((LineRecord*)parameters, source.elemLine, references, true);
    }

    internal unsafe static void FillMLineToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 7;
        ToNative((MLineRecord*)parameters, source.elemMLine, references);
    }

    internal unsafe static void FillEllipseToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 10;
        ToNative((EllipseRecord*)parameters, source.elemEllipse, references);
    }

    internal unsafe static void FillArcToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 12;
        ToNative((ArcRecord*)parameters, source.elemArc, references);
    }

    internal unsafe static void FillSplineToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 13;
        ToNative((SplineRecord*)parameters, source.elemSpline, references, true);
    }

    internal unsafe static void FillTextToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 15;
        ToNative((TextRecord*)parameters, source.elemText, references, true);
    }

    internal unsafe static void FillDimToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 16;
        ToNative((DimensionRecord*)parameters, source.elemDim, references);
    }

    internal unsafe static void FillFillToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 17;
        ToNative((FillRecord*)parameters, source.elemFill, references);
    }

    internal unsafe static void FillXLineToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 18;
        ToNative((XLineRecord*)parameters, source.elemXLine, references);
    }

    internal unsafe static void FillXPointToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 19;
        ToNative((XPointRecord*)parameters, source.elemXPoint, references);
    }

    internal unsafe static void FillMultiEdgeToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 21;
        ToNative((MultiEdgeRecord*)parameters, source.elemMultiEdge, references);
    }

    internal unsafe static void FillImageToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 23;
        ToNative((ImageRecord*)parameters, source.elemImage, references, true);
    }

    internal unsafe static void FillEdgeStyleToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 24;
        ToNative((EdgeStyleRecord*)parameters, source.elemEdgeStyle, references);
    }

    internal unsafe static void FillInsertToken(TokenHeader* token, TokenData* parameters, IE_TYPES.IER_TOKEN source, ReferenceBlock** references)
    {
        *(int*)token = 25;
        ToNative((InsertRecord*)parameters, source.elemInsert, references);
    }

    /// <summary>
    /// Zeroes the reference slots of a block; slot 18 (the next-block link read at offset 72 by
    /// FreeAllocations) is cleared only when asked.
    /// </summary>
    internal unsafe static void ClearReferences(ReferenceBlock* references, [MarshalAs(UnmanagedType.U1)] bool clearNext)
    {
        int* ptr = (int*)references;
        *ptr = 0;
        ptr[1] = 0;
        ptr[2] = 0;
        ptr[3] = 0;
        ptr[4] = 0;
        ptr[5] = 0;
        ptr[6] = 0;
        ptr[7] = 0;
        ptr[8] = 0;
        ptr[9] = 0;
        ptr[10] = 0;
        ptr[11] = 0;
        ptr[13] = 0;
        ptr[12] = 0;
        ptr[14] = 0;
        if (clearNext)
        {
            ((int*)references)[18] = 0;
        }
        ptr[15] = 0;
        ptr[16] = 0;
        ptr[17] = 0;
    }

    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references)
    {
        ClearReferences(references, true);
        return references;
    }

    /// <summary>
    /// Copies the ints at line offsets 340 and 344 into slots 0 and 1, and the int at 360 into slot
    /// 16 (offset 64). Each slot is 4 bytes, matching the 4-byte pointers the records use; for
    /// example, the text array pointer at 276 sits right before its count at 280.
    /// </summary>
    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, LineRecord* line)
    {
        ClearReferences(references, true);
        *(int*)references = *(int*)((byte*)line + 340);
        *(int*)((byte*)references + 4) = *(int*)((byte*)line + 344);
        *(int*)((byte*)references + 64) = *(int*)((byte*)line + 360);
        return references;
    }

    /// <summary>
    /// MLine fields at 280, 276 and 288 go to slots 2, 3 and 4 in that order.
    /// </summary>
    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, MLineRecord* mline)
    {
        ClearReferences(references, true);
        *(int*)((byte*)references + 8) = *(int*)((byte*)mline + 280);
        *(int*)((byte*)references + 12) = *(int*)((byte*)mline + 276);
        *(int*)((byte*)references + 16) = *(int*)((byte*)mline + 288);
        return references;
    }

    /// <summary>
    /// Spline fields at 304 and 308 go to slots 5 and 6, and the one at 336 to slot 16.
    /// </summary>
    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, SplineRecord* spline)
    {
        ClearReferences(references, true);
        *(int*)((byte*)references + 20) = *(int*)((byte*)spline + 304);
        *(int*)((byte*)references + 24) = *(int*)((byte*)spline + 308);
        *(int*)((byte*)references + 64) = *(int*)((byte*)spline + 336);
        return references;
    }

    /// <summary>
    /// Slots 7 and 8 receive the text-line array pointer and its count, the same pair ClearSymbols
    /// walks.
    /// </summary>
    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, TextRecord* text)
    {
        ClearReferences(references, true);
        *(int*)((byte*)references + 28) = *(int*)((byte*)text + 276);
        *(int*)((byte*)references + 32) = *(int*)((byte*)text + 280);
        return references;
    }

    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, DimensionRecord* dimension)
    {
        ClearReferences(references, true);
        *(int*)((byte*)references + 36) = *(int*)((byte*)dimension + 168);
        return references;
    }

    /// <summary>
    /// Slot 10 gets the fill-lines array pointer at 528 and slot 11 the fill-object pointer at 580.
    /// </summary>
    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, FillRecord* fill)
    {
        ClearReferences(references, true);
        *(int*)((byte*)references + 40) = *(int*)((byte*)fill + 528);
        *(int*)((byte*)references + 44) = *(int*)((byte*)fill + 580);
        return references;
    }

    /// <summary>
    /// Multi-edge fields at 276, 284 and 288 land in slots 13, 12 and 14.
    /// </summary>
    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, MultiEdgeRecord* multiEdge)
    {
        ClearReferences(references, true);
        *(int*)((byte*)references + 52) = *(int*)((byte*)multiEdge + 276);
        *(int*)((byte*)references + 48) = *(int*)((byte*)multiEdge + 284);
        *(int*)((byte*)references + 56) = *(int*)((byte*)multiEdge + 288);
        return references;
    }

    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, ImageRecord* image)
    {
        ClearReferences(references, true);
        *(int*)((byte*)references + 60) = *(int*)((byte*)image + 348);
        return references;
    }

    /// <summary>
    /// Slot 16 receives the arc's axis pointer at 368, the same field ToManagedAxis reads. The
    /// ellipse overload puts its axis at 376 into the same slot.
    /// </summary>
    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, ArcRecord* arc)
    {
        ClearReferences(references, true);
        *(int*)((byte*)references + 64) = *(int*)((byte*)arc + 368);
        return references;
    }

    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, EllipseRecord* ellipse)
    {
        ClearReferences(references, true);
        *(int*)((byte*)references + 64) = *(int*)((byte*)ellipse + 376);
        return references;
    }

    /// <summary>
    /// Slot 1 receives the edge style's segment pointer at 16, the one ToManaged copies segments
    /// from.
    /// </summary>
    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, EdgeStyleRecord* edgeStyle)
    {
        ClearReferences(references, true);
        *(int*)((byte*)references + 4) = *(int*)((byte*)edgeStyle + 16);
        return references;
    }

    /// <summary>
    /// The layer, xline, xpoint and group overloads copy nothing; their block is only cleared.
    /// </summary>
    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, LayerRecord* layer)
    {
        ClearReferences(references, true);
        return references;
    }

    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, XLineRecord* xline)
    {
        ClearReferences(references, true);
        return references;
    }

    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, XPointRecord* xpoint)
    {
        ClearReferences(references, true);
        return references;
    }

    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, GroupRecord* group)
    {
        ClearReferences(references, true);
        return references;
    }

    internal unsafe static ReferenceBlock* InitReferences(ReferenceBlock* references, InsertRecord* insert)
    {
        // Slot 17 receives the int at offset 280 of the insert record.
        ClearReferences(references, true);
        *(int*)((byte*)references + 68) = *(int*)((byte*)insert + 280);
        return references;
    }

    /// <summary>
    /// The text field is an inline character array, so its own address is the text. The sbyte**
    /// overloads, by contrast, dereference once first.
    /// </summary>
    internal unsafe static string ToManagedString(TextField* source)
    {
        if (source == null)
        {
            return null;
        }
        sbyte* text = (sbyte*)source;
        sbyte* end = text;
        while (*end != 0)
        {
            end++;
        }
        return FromAnsi(text, (uint)(end - text));
    }

    /// <summary>
    /// Reads a pointer-to-text slot the same way ToManagedString(sbyte**) does, returning null when
    /// the slot is null.
    /// </summary>
    internal unsafe static string ReadText(sbyte** source)
    {
        sbyte* text = *source;
        if (text == null)
        {
            return null;
        }
        sbyte* end = text;
        while (*end != 0)
        {
            end++;
        }
        return FromAnsi(text, (uint)(end - text));
    }
}
