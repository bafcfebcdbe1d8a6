namespace ImpCad_CLR;

using System.Runtime.InteropServices;

/// <summary>
/// The native records, sized for the 32-bit host; their fields are reached by byte offset.
/// </summary>
internal partial class Module1
{
    // Token header: the record kind.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct ho
    {
    }

    // Data block: room for the largest record (a union of them all).
    [StructLayout(LayoutKind.Sequential, Size = 1424)]
    internal struct i4
    {
    }

    // Reference block: the native pointers one record owns, next block at 72.
    [StructLayout(LayoutKind.Sequential, Size = 76)]
    internal struct jg
    {
    }

    // Edge.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct js
    {
    }

    // Font.
    [StructLayout(LayoutKind.Sequential, Size = 312)]
    internal struct jp
    {
    }

    // Text line.
    [StructLayout(LayoutKind.Sequential, Size = 360)]
    internal struct h4
    {
    }

    // Text.
    [StructLayout(LayoutKind.Sequential, Size = 300)]
    internal struct jr
    {
    }

    // Fill.
    [StructLayout(LayoutKind.Sequential, Size = 588)]
    internal struct i8
    {
    }

    // Fill line.
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    internal struct ka
    {
    }

    // Fill object.
    [StructLayout(LayoutKind.Sequential, Size = 288)]
    internal struct j7
    {
    }

    // Project.
    [StructLayout(LayoutKind.Sequential, Size = 1424)]
    internal struct ko
    {
    }

    // Layer.
    [StructLayout(LayoutKind.Sequential, Size = 280)]
    internal struct kn
    {
    }

    // Group.
    [StructLayout(LayoutKind.Sequential, Size = 272)]
    internal struct ki
    {
    }

    // Line as read, next points inline.
    [StructLayout(LayoutKind.Sequential, Size = 376)]
    internal struct kt
    {
    }

    // Line as written, next points behind pointers.
    [StructLayout(LayoutKind.Sequential, Size = 364)]
    internal struct kk
    {
    }

    // Multi-line.
    [StructLayout(LayoutKind.Sequential, Size = 316)]
    internal struct j4
    {
    }

    // Ellipse.
    [StructLayout(LayoutKind.Sequential, Size = 380)]
    internal struct ks
    {
    }

    // Arc.
    [StructLayout(LayoutKind.Sequential, Size = 372)]
    internal struct jj
    {
    }

    // Spline.
    [StructLayout(LayoutKind.Sequential, Size = 340)]
    internal struct j9
    {
    }

    // Dimension.
    [StructLayout(LayoutKind.Sequential, Size = 176)]
    internal struct kz
    {
    }

    // Construction line.
    [StructLayout(LayoutKind.Sequential, Size = 336)]
    internal struct kx
    {
    }

    // Construction point.
    [StructLayout(LayoutKind.Sequential, Size = 320)]
    internal struct kl
    {
    }

    // Multi-edge.
    [StructLayout(LayoutKind.Sequential, Size = 296)]
    internal struct k5
    {
    }

    // Image.
    [StructLayout(LayoutKind.Sequential, Size = 356)]
    internal struct kw
    {
    }

    // Insert.
    [StructLayout(LayoutKind.Sequential, Size = 288)]
    internal struct km
    {
    }

    // Edge style.
    [StructLayout(LayoutKind.Sequential, Size = 20)]
    internal struct kh
    {
    }

    // 2D point.
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct k6
    {
    }

    // 3D point (axis).
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct k7
    {
    }

    // Fixed ANSI text field.
    [StructLayout(LayoutKind.Sequential, Size = 256)]
    internal struct k8
    {
    }

    // State triple.
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct h5
    {
    }

    // ANSI text buffer holder.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct i5
    {
    }

    // Wide text buffer holder.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct i6
    {
    }

    // Ident.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct iy
    {
    }

    // Ident.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct iz
    {
    }

    // Native object.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct ia
    {
    }

    // Owner tag.
    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct h2
    {
    }

    // Native exception.
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct kj
    {
    }
}
