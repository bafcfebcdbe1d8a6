/*
 * Exercises the pull path, where the host asks for queued tokens instead of being called. Each
 * ConvertToken takes the oldest token from Globals.Tokens, packs it, writes the header and a
 * pointer to the record, and frees the block of the token before it, so only the newest block
 * stays alive. An empty queue returns NoTokenWaiting and frees that last block. Shutdown drops the
 * queue, frees the blocks and nulls Globals.Data.
 */
using System.Windows.Forms;
using Xunit;
using static ImpCadCs.IE_TYPES;

namespace ImpCad_CLR.Tests;

/// <summary>
/// The host's pull path: ConvertToken writes the waiting tokens one at a time, Shutdown ends it.
/// </summary>
public unsafe class PullTests
{
    /// <summary>
    /// Counts blocks by following the link at byte 72 from ReferenceList.
    /// </summary>
    private static int Blocks()
    {
        int count = 0;
        for (var block = Module1.ReferenceList; block != null; block = *(Module1.ReferenceBlock**)((byte*)block + 72))
        {
            count++;
        }
        return count;
    }

    [Fact]
    public void ConvertTokenWritesTheWaitingTokensOldestFirst()
    {
        Module1.TokenHeader header;
        Module1.TokenData* data;
        var text = new IER_TEXT { m_nIdent = 5, m_pText = new[] { new IER_TEXT_L { m_pText = "Łódź" } } };
        Globals.Tokens.Enqueue((new IER_TOKEN { elemLayer = new IER_LAYER { m_nIdent = 3, m_szName = "Ściany" } }, IER_TOKEN_TYPE.IE_TT_LAYER));
        Globals.Tokens.Enqueue((new IER_TOKEN { elemText = text }, IER_TOKEN_TYPE.IE_TT_TEXT));
        Globals.Tokens.Enqueue((new IER_TOKEN { elemLine = new IER_LINE { m_nIdent = 6 } }, IER_TOKEN_TYPE.IE_TT_DIM_LINE));

        Assert.Equal(global::Module1.ConvertResult.TokenConverted, global::Module1.ConvertToken(&header, &data));
        var layer = new IER_LAYER();
        Module1.ToManaged(layer, (Module1.LayerRecord*)data);
        Assert.Equal((4, 3, "Ściany"), (*(int*)&header, layer.m_nIdent, layer.m_szName));

        Assert.Equal(global::Module1.ConvertResult.TokenConverted, global::Module1.ConvertToken(&header, &data));
        var back = new IER_TEXT();
        Module1.ToManaged(back, (Module1.TextRecord*)data);
        Assert.Equal((15, 5, "Łódź"), (*(int*)&header, back.m_nIdent, back.m_pText[0].m_pText));
        // Still one block after two tokens, because the layer's block went when the text was
        // converted.
        Assert.Equal(1, Blocks());

        Assert.Equal(global::Module1.ConvertResult.TokenConverted, global::Module1.ConvertToken(&header, &data));
        // Kind 8 is the dimension line, and its ident sits at byte 4 of the record.
        Assert.Equal((8, 6), (*(int*)&header, *(int*)((byte*)data + 4)));
        Assert.Equal(1, Blocks());

        Assert.Equal(global::Module1.ConvertResult.NoTokenWaiting, global::Module1.ConvertToken(&header, &data));
        Assert.Equal(0, Blocks());
    }

    [Fact]
    public void ConvertTokenShowsTheErrorAndReturns255()
    {
        Module1.TokenHeader header;
        Module1.TokenData* data;
        string shown = null;
        // ConvertToken returns only after the error box closes, so the tick, run by the box's
        // message loop on this thread, reads the box's title and closes it.
        var closer = new Timer { Interval = 200 };
        closer.Tick += (sender, e) =>
        {
            foreach (Form box in Application.OpenForms)
            {
                shown = box.Text;
                box.Close();
                return;
            }
        };
        closer.Start();
        // A token without elemLayer makes packing fail, yet the token still leaves the queue.
        Globals.Tokens.Enqueue((new IER_TOKEN(), IER_TOKEN_TYPE.IE_TT_LAYER));
        Assert.Equal(255, (int)global::Module1.ConvertToken(&header, &data));
        closer.Dispose();
        Assert.Equal("Błąd", shown);
        Assert.Empty(Globals.Tokens);
    }

    [Fact]
    public void ShutdownDropsTheWaitingTokensAndFreesTheBlocks()
    {
        Module1.TokenHeader header;
        Module1.TokenData* data;
        Globals.Tokens.Enqueue((new IER_TOKEN { elemGroup = new IER_GROUP() }, IER_TOKEN_TYPE.IE_TT_GROUP));
        Globals.Tokens.Enqueue((new IER_TOKEN { elemGroup = new IER_GROUP() }, IER_TOKEN_TYPE.IE_TT_GROUP));
        global::Module1.ConvertToken(&header, &data);
        Assert.Equal(1, Blocks());
        // Runs with one token still queued and one block alive.
        global::Module1.Shutdown();
        Assert.Empty(Globals.Tokens);
        Assert.Equal(0, Blocks());
        Assert.True(Globals.Data == null);
    }
}
