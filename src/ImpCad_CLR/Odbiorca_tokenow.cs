/*
 * Receives tokens from the managed reader and forwards each one to a native host callback. For
 * every handled token type, OdbierzToken uses one stack header and a zero-initialized TokenData. A
 * matching Module1.Fill*Token writes the type code and packs the element, then HandToHost calls
 * the host's cdecl function pointer with both. Element tokens also pass the address of a local
 * reference-block pointer that starts null. Both buffers live only for that call, and token types
 * without a case are ignored.
 */
namespace ImpCad_CLR;

using ImpCadCs;
using System;

public class Odbiorca_tokenow : ImpCadCs.OdbiorcaTokenow
{
    /// <summary>
    /// The native pointer, the host's callback, is handed unchanged to the base receiver.
    /// </summary>
    public Odbiorca_tokenow(IntPtr p) : base(p)
    {
    }

    /// <summary>
    /// Hands a packed record to the host's callback, the native function pointer the receiver was
    /// created with; the record lives only for the call.
    /// </summary>
    private unsafe void HandToHost(Module1.TokenHeader* token, Module1.TokenData* parameters)
    {
        ((delegate* unmanaged[Cdecl]<Module1.TokenHeader*, Module1.TokenData*, void>)m_pNative)(token, parameters);
    }

    /// <summary>
    /// Called once per token. The switch picks the packer from TypToken, not from the contents of
    /// pToken.
    /// </summary>
    public override void OdbierzToken(ImpCadCs.IE_TYPES.IER_TOKEN pToken, ImpCadCs.IE_TYPES.IER_TOKEN_TYPE TypToken)
    {
        unsafe
        {
            // A single header per call is shared by whichever case runs; the packer overwrites its
            // type code before the host sees it.
            Module1.TokenHeader* header = stackalloc Module1.TokenHeader[1];

            switch (TypToken)
            {
                // Progress and project tokens carry no reference block, so their packers take no
                // references argument.
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_POSTEP:
                {
                    // new() zeroes the whole parameter buffer, so any bytes the packer does not
                    // write reach the host as zeros.
                    Module1.TokenData parametry = new();

                    Module1.FillProgressToken(header, &parametry, pToken);
                    HandToHost(header, &parametry);
                    break;
                }

                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_PROJECT:
                {
                    Module1.TokenData parametry = new();

                    Module1.FillProjectToken(header, &parametry, pToken);
                    HandToHost(header, &parametry);
                    break;
                }
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_LAYER:
                {
                    // The local pointer starts null and is passed by address so the packer can set
                    // it.
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillLayerToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_GROUP:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();
                    Module1.FillGroupToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_LINE:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillLineToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                // Packs the same line element as IE_TT_LINE; only the header code differs (8
                // instead of 6).
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_DIM_LINE:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillDimLineToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_MLINE:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillMLineToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_ELLIPSE:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillEllipseToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }

                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_ARC:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillArcToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_SPLINE:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillSplineToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }

                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_TEXT:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillTextToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_DIM:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillDimToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_FILL:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillFillToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_XLINE:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillXLineToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_XPOINT:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillXPointToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_EDGE_MULTI:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillMultiEdgeToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_IMAGE:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillImageToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                // IE_TT_EDGE packs an edge-style element into an edge-style record under code 24.
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_EDGE:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();

                    Module1.FillEdgeStyleToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
                case ImpCadCs.IE_TYPES.IER_TOKEN_TYPE.IE_TT_INSERT:
                {
                    Module1.ReferenceBlock* references = null;

                    Module1.TokenData parametry = new();


                    // The insert element is packed under code 25 and handed over like the others.
                    Module1.FillInsertToken(header, &parametry, pToken, &references);
                    HandToHost(header, &parametry);
                    break;
                }
            }
        }
    }
}
