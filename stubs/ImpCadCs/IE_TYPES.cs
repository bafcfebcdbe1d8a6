// Stand-in for the managed import engine ImpCadCs, which parses drawing files and is not rebuilt
// here: the element types it hands to a receiver, with only the members that ImpCad_CLR uses.
// The member objects that the bridge's readers write into exist after `new`.
namespace ImpCadCs;

public static class IE_TYPES
{
    public enum IER_TOKEN_TYPE
    {
        IE_TT_POSTEP, IE_TT_PROJECT, IE_TT_LAYER, IE_TT_GROUP, IE_TT_LINE, IE_TT_DIM_LINE, IE_TT_MLINE,
        IE_TT_ELLIPSE, IE_TT_ARC, IE_TT_SPLINE, IE_TT_TEXT, IE_TT_DIM, IE_TT_FILL, IE_TT_XLINE,
        IE_TT_XPOINT, IE_TT_EDGE_MULTI, IE_TT_IMAGE, IE_TT_EDGE, IE_TT_INSERT
    }

    public enum IER_FILLTYPE { IE_FT_HORIZONTAL, IE_FT_CROSS, IE_FT_HORIZONTAL_CROSS, IE_FT_SOLID }

    public class IER_TOKEN
    {
        public IER_POSTEP elemPostep;
        public IER_PROJECT elemProject;
        public IER_LAYER elemLayer;
        public IER_GROUP elemGroup;
        public IER_LINE elemLine;
        public IER_MLINE elemMLine;
        public IER_ELLIPSE elemEllipse;
        public IER_ARC elemArc;
        public IER_SPLINE elemSpline;
        public IER_TEXT elemText;
        public IER_DIM elemDim;
        public IER_FILL elemFill;
        public IER_XLINE elemXLine;
        public IER_XPOINT elemXPoint;
        public IER_MULTI_EDGE elemMultiEdge;
        public IER_IMAGE elemImage;
        public IER_EDGE_STYLE elemEdgeStyle;
        public IER_INSERT elemInsert;
    }

    public class IER_POINT
    {
        public double x;
        public double y;

        public IER_POINT()
        {
        }

        public IER_POINT(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class IER_POINT3D : IER_POINT
    {
        public double z;

        public IER_POINT3D(double x, double y, double z) : base(x, y)
        {
            this.z = z;
        }
    }

    public class IER_BASE
    {
        public int m_nIdent;
    }

    public class IER_GROUPBASE : IER_BASE
    {
        public int m_nIdGroup;
    }

    public class IER_ENTITYBASE : IER_GROUPBASE
    {
        public int m_nIdLayer;
        public int m_nIdFill;
        public string m_szName;
    }

    public class IER_POSTEP
    {
        public double m_postep;
    }

    public class IER_PROJECT
    {
        public string m_szName, m_szAcadVer, m_szCodePage, m_szCLayer, m_szDrawingUnit;
        public IER_POINT m_nExtMin = new(), m_nExtMax = new(), m_nLimMin = new(), m_nLimMax = new();
        public IER_POINT m_nUCSXDir = new(), m_nUCSYDir = new(), m_rogWidoku1 = new(), m_rogWidoku2 = new();
        public uint m_rgbBackColor;
    }

    public class IER_LAYER : IER_BASE
    {
        public string m_szName;
        public int flags, colorNumber, noplot;
        public bool m_bNieprzezroczysta;
    }

    public class IER_GROUP : IER_ENTITYBASE
    {
    }

    public class IER_EDGE_STYLE
    {
        public ushort m_identStylu;
        public double[] m_lSegment;
        public IER_EDGE.TypWidth m_typDlug;
    }

    public class IER_EDGE
    {
        public enum TypWidth { }

        public enum CapStyle { }

        public double m_dblWidth, m_miterLimit;
        public sbyte m_edgeStyle;
        public TypWidth m_typWidth;
        public CapStyle m_capStyle;
        public uint m_rgbColor;
        public IER_EDGE_STYLE m_edgeStyleEx;
    }

    public class IER_FONT
    {
        public double m_dFontHeight, m_dFontWidthFactor;
        public string m_szFontName;
        public int m_nCharSet, m_bBold, m_bItalic, m_bUnderline, m_bStrikeout, m_nPitchAndFamily;
        public uint m_rgbColor;
    }

    public class IER_LINE : IER_ENTITYBASE
    {
        public IER_EDGE m_Edge = new();
        public IER_POINT m_ptBeg = new(), m_ptEnd = new();
        public IER_POINT[] m_pNextPt;
        public double[] m_pBulge;
        public int m_bClosed;
        public double m_dHeight;
        public IER_POINT3D m_zAxis;
    }

    public class IER_ARC : IER_ENTITYBASE
    {
        public IER_EDGE m_Edge = new();
        public IER_POINT m_ptC = new(), m_ptBeg = new(), m_ptEnd = new();
        public int m_bClosedByChord, m_bClosedByRadius;
        public double m_dHeight;
        public IER_POINT3D m_zAxis;
    }

    public class IER_ELLIPSE : IER_ENTITYBASE
    {
        public IER_EDGE m_Edge = new();
        public IER_POINT m_ptC = new(), m_ptStart = new(), m_ptEnd = new();
        public double m_dHeight, m_angleStart, m_angleEnd;
        public IER_POINT3D m_zAxis;
    }

    public class IER_TEXT_L
    {
        public string m_pText;
        public IER_FONT m_Font = new();
        public IER_POINT m_ptBeg = new(), m_ptEnd = new();
        public int m_bNewLine;
    }

    public class IER_TEXT : IER_ENTITYBASE
    {
        public enum MultiLine { }

        public IER_TEXT_L[] m_pText;
        public MultiLine m_nMultiline;
        public int m_nHorzAlignment, m_nVertAlignment;
    }

    public class IER_FILL_L
    {
        public double m_dAngle;
        public IER_EDGE m_Edge = new();
        public IER_POINT m_ptBeg = new(), m_ptEnd = new();
    }

    public class IER_FILL_O
    {
        public int m_nIdent;
        public string m_szName;
        public double m_OffsX, m_OffsX2, m_OffsY;
    }

    public class IER_FILL : IER_ENTITYBASE
    {
        public string m_szStyle;
        public IER_FILL_L[] m_pLines;
        public uint m_rgbColor;
        public IER_FILLTYPE m_fillType;
        public double m_dGlobAngle, m_dScale;
        public int m_bJoined, m_nIdentImage;
        public bool m_nieDopasowujKoloruDoTla;
        public byte m_przezroczystosc;
        public IER_FILL_O m_pObject;
    }

    // The kinds below reach the bridge only to be packed; each array stands for one native array the
    // record points to.
    public class IER_MLINE : IER_ENTITYBASE
    {
        public double[] m_pVertices, m_pSegments, m_pElements;
        public uint m_rgbColor;
    }

    public class IER_SPLINE : IER_ENTITYBASE
    {
        public IER_EDGE m_Edge = new();
        public double[] m_pControlPoints, m_pKnots;
        public IER_POINT3D m_zAxis;
    }

    public class IER_DIM : IER_ENTITYBASE
    {
        public double[] m_pPoints;
    }

    public class IER_XLINE : IER_ENTITYBASE
    {
        public IER_EDGE m_Edge = new();
        public IER_POINT m_ptBeg = new(), m_ptEnd = new();
    }

    public class IER_XPOINT : IER_ENTITYBASE
    {
        public IER_EDGE m_Edge = new();
        public IER_POINT m_pt = new();
    }

    public class IER_MULTI_EDGE : IER_ENTITYBASE
    {
        public double[] m_pEdges, m_pPoints, m_pWidths;
    }

    public class IER_IMAGE : IER_ENTITYBASE
    {
        public IER_EDGE m_Edge = new();
        public double[] m_pData;
    }

    public class IER_INSERT : IER_ENTITYBASE
    {
        public double[] m_pAttributes;
    }
}
