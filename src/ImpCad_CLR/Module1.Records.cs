namespace ImpCad_CLR;

using System.Runtime.InteropServices;

/// <summary>
/// The native records, sized for the 32-bit host; their fields are reached by byte offset.
/// </summary>
internal partial class Module1
{
    // Token header: the record kind.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct TokenHeader
    {
    }

    // Data block: room for the largest record (a union of them all).
    [StructLayout(LayoutKind.Sequential, Size = 1424)]
    internal struct TokenData
    {
    }

    // Reference block: the native pointers one record owns, next block at 72.
    [StructLayout(LayoutKind.Sequential, Size = 76)]
    internal struct ReferenceBlock
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct EdgeRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 312)]
    internal struct FontRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 360)]
    internal struct TextLineRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 300)]
    internal struct TextRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 588)]
    internal struct FillRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 64)]
    internal struct FillLineRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 288)]
    internal struct FillObjectRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 1424)]
    internal struct ProjectRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 280)]
    internal struct LayerRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 272)]
    internal struct GroupRecord
    {
    }

    // Line as read, next points inline.
    [StructLayout(LayoutKind.Sequential, Size = 376)]
    internal struct InlineLineRecord
    {
    }

    // Line as written, next points behind pointers.
    [StructLayout(LayoutKind.Sequential, Size = 364)]
    internal struct LineRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 316)]
    internal struct MLineRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 380)]
    internal struct EllipseRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 372)]
    internal struct ArcRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 340)]
    internal struct SplineRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 176)]
    internal struct DimensionRecord
    {
    }

    // Construction line.
    [StructLayout(LayoutKind.Sequential, Size = 336)]
    internal struct XLineRecord
    {
    }

    // Construction point.
    [StructLayout(LayoutKind.Sequential, Size = 320)]
    internal struct XPointRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 296)]
    internal struct MultiEdgeRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 356)]
    internal struct ImageRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 288)]
    internal struct InsertRecord
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 20)]
    internal struct EdgeStyleRecord
    {
    }

    // 2D point.
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct PointRecord
    {
    }

    // 3D point (axis).
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct Point3DRecord
    {
    }

    // Fixed ANSI text field.
    [StructLayout(LayoutKind.Sequential, Size = 256)]
    internal struct TextField
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct StateTriple
    {
    }

    // ANSI text buffer holder.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct AnsiBuffer
    {
    }

    // Wide text buffer holder.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct WideBuffer
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct Ident
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct IdentSource
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct NativeObject
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct OwnerTag
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct NativeException
    {
    }
}
