/*
 * Holds the pull path: the engine's tokens wait in a queue, and WriteNextToken takes the oldest,
 * writes it into a single 1424-byte data block reused for every token, and hands back a pointer to
 * that block. The block is created on first use and zeroed before each write, so a record never
 * inherits bytes from the previous one. Each token type is sent to its own global writer, and the
 * writers that own native memory also get a place for their reference block. Globals.Destroy drops
 * any waiting tokens and frees the block.
 */
using System.Collections.Generic;
using static ImpCadCs.IE_TYPES;

internal partial class Module1
{
    /// <summary>
    /// What ConvertToken returns.
    /// </summary>
    internal enum ConvertResult
    {
        /// <summary>
        /// Returned when the queue was empty and nothing was written.
        /// </summary>
        NoTokenWaiting = 0,
        TokenConverted = 1,
        ConversionFailed = ConversionFailedResult,
    }
}

/// <summary>
/// The pull path's state: the tokens that the engine has handed over and that wait for
/// ConvertToken, oldest first, and the data block the last one was written into.
/// </summary>
internal static unsafe class Globals
{
    /// <summary>
    /// Each entry keeps the token together with its type, which selects the writer.
    /// </summary>
    internal static readonly Queue<(IER_TOKEN token, IER_TOKEN_TYPE type)> Tokens = new();

    /// <summary>
    /// Null until the first token is written, and null again after Destroy.
    /// </summary>
    internal static ImpCad_CLR.Module1.TokenData* Data;

    internal static void Destroy()
    {
        Tokens.Clear();
        // Freed with the block's full size; setting it to null afterwards lets the next
        // WriteNextToken allocate a new one.
        ImpCad_CLR.Module1.DeleteSized(Data, 1424u);
        Data = null;
    }
}

namespace ImpCad_CLR
{
    internal partial class Module1
    {
        /// <summary>
        /// Writes the next waiting token into the data block, which stays valid until the next call,
        /// and points *tokenData at it.
        /// </summary>
        internal static unsafe global::Module1.ConvertResult WriteNextToken(TokenHeader* tokenType, TokenData** tokenData)
        {
            if (Globals.Tokens.Count == 0)
            {
                // Returns before touching *tokenData or the block.
                return global::Module1.ConvertResult.NoTokenWaiting;
            }
            var (token, type) = Globals.Tokens.Dequeue();
            if (Globals.Data == null)
            {
                Globals.Data = (TokenData*)Allocate(1424u);
            }
            // Zeroing the whole block also leaves every text field empty, which the text copy into
            // those fields needs.
            TokenData* data = (TokenData*)Clear(Globals.Data, 1424u);
            // Writers that own memory set this to their reference block; ReferenceList keeps the
            // block reachable afterwards.
            ReferenceBlock* references = null;
            // A type with no case leaves the block zeroed and is still reported as converted.
            switch (type)
            {
                // Progress and project tokens take no reference block.
                case IER_TOKEN_TYPE.IE_TT_POSTEP: global::Module1.WriteProgressToken(tokenType, data, token); break;
                case IER_TOKEN_TYPE.IE_TT_PROJECT: global::Module1.WriteProjectToken(tokenType, data, token); break;
                case IER_TOKEN_TYPE.IE_TT_LAYER: global::Module1.WriteLayerToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_GROUP: global::Module1.WriteGroupToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_LINE: global::Module1.WriteLineToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_DIM_LINE: global::Module1.WriteDimLineToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_MLINE: global::Module1.WriteMultiLineToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_ELLIPSE: global::Module1.WriteEllipseToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_ARC: global::Module1.WriteArcToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_SPLINE: global::Module1.WriteSplineToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_TEXT: global::Module1.WriteTextToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_DIM: global::Module1.WriteDimensionToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_FILL: global::Module1.WriteFillToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_XLINE: global::Module1.WriteXLineToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_XPOINT: global::Module1.WriteXPointToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_EDGE_MULTI: global::Module1.WriteMultiEdgeToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_IMAGE: global::Module1.WriteImageToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_EDGE: global::Module1.WriteEdgeStyleToken(tokenType, data, token, &references); break;
                case IER_TOKEN_TYPE.IE_TT_INSERT: global::Module1.WriteInsertToken(tokenType, data, token, &references); break;
            }
            *tokenData = data;
            return global::Module1.ConvertResult.TokenConverted;
        }
    }
}
