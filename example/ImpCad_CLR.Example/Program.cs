// An example host: it plays the native CAD host (a callback that reads each record) and the
// import engine (a handful of tokens handed to the receiver).
using System;
using System.Runtime.InteropServices;
using System.Text;
using static ImpCadCs.IE_TYPES;

namespace ImpCad_CLR.Example;

/// <summary>
/// The signature StartReceiver expects for its callback: cdecl, the header pointer first, then the
/// data block.
/// </summary>
internal static unsafe class Program
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void HostCallback(Module1.TokenHeader* token, Module1.TokenData* data);

    private static void Main()
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        // The delegate is held in a local so that GC.KeepAlive below keeps it reachable while
        // native code may still call through the pointer made from it.
        HostCallback callback = ReadRecord;
        Module1.StartReceiver(Marshal.GetFunctionPointerForDelegate(callback));
        Console.WriteLine("pushed by the engine:");
        foreach (var (token, type) in Tokens())
        {
            // Push path: each token goes straight to the registered receiver, which per
            // StartReceiver packs it and calls ReadRecord through the function pointer.
            Module1.ReceiverHolder.Receiver.OdbierzToken(token, type);
        }
        Module1.ReleaseReceiver();
        // Reports what ReleaseReceiver left behind: whether the holder still has a receiver and
        // whether any reference block is still linked.
        Console.WriteLine($"released: receiver {(Module1.ReceiverHolder.Receiver == null ? "gone" : "left")}, blocks {(Module1.ReferenceList == null ? "all freed" : "left")}");
        // Without this the delegate could be collected once its pointer was taken, and the
        // receiver would then call through a dead pointer.
        GC.KeepAlive(callback);

        Console.WriteLine("pulled by the host:");
        // Tokens builds new element objects on every call, so the pull path shares no objects with
        // the push path.
        foreach (var item in Tokens())
        {
            // Pull path: the tokens wait in the queue, oldest first, until ConvertToken takes
            // them.
            Globals.Tokens.Enqueue(item);
        }
        Module1.TokenHeader header;
        Module1.TokenData* data;
        // The loop stops at the first result other than TokenConverted, so both an empty queue and
        // a failed conversion end it; each record is read by ReadRecord before the next call.
        while (global::Module1.ConvertToken(&header, &data) == global::Module1.ConvertResult.TokenConverted)
        {
            ReadRecord(&header, data);
        }
        global::Module1.Shutdown();
        // Shutdown is reported through the queue length and whether ReferenceList still holds
        // blocks.
        Console.WriteLine($"shut down: {Globals.Tokens.Count} tokens waiting, blocks {(Module1.ReferenceList == null ? "all freed" : "left")}");
    }

    /// <summary>
    /// Five tokens in the order layer, edge style, line, text, fill; the line, text and fill all
    /// sit on layer 1, the ident of the layer token.
    /// </summary>
    private static (IER_TOKEN, IER_TOKEN_TYPE)[] Tokens()
    {
        // Two next points: the line record's count at 336 becomes 2, so ReadRecord prints four
        // points in all, begin and end included.
        var line = new IER_LINE { m_nIdent = 2, m_nIdLayer = 1, m_szName = "Ściana", m_pNextPt = new[] { new IER_POINT(5, 0), new IER_POINT(5, 5) } };
        line.m_ptEnd.x = 5;
        var text = new IER_TEXT
        {
            m_nIdent = 3, m_nIdLayer = 1, m_szName = "Opis",
            m_pText = new[] { new IER_TEXT_L { m_pText = "Zażółć gęślą", m_bNewLine = 1 }, new IER_TEXT_L { m_pText = "jaźń" } },
        };
        var fill = new IER_FILL { m_nIdent = 4, m_nIdLayer = 1, m_szName = "Kreskowanie", m_pLines = new[] { new IER_FILL_L(), new IER_FILL_L() } };
        // Each fill line is set field by field: this one ends at x 5, and the next begins at y 1.
        fill.m_pLines[0].m_ptEnd.x = 5;
        fill.m_pLines[1].m_ptBeg.y = 1;
        return new (IER_TOKEN, IER_TOKEN_TYPE)[]
        {
            (new IER_TOKEN { elemLayer = new IER_LAYER { m_nIdent = 1, m_szName = "Ściany", colorNumber = 3 } }, IER_TOKEN_TYPE.IE_TT_LAYER),
            (new IER_TOKEN { elemEdgeStyle = new IER_EDGE_STYLE { m_identStylu = 5, m_lSegment = new[] { 2.0, 1.0 } } }, IER_TOKEN_TYPE.IE_TT_EDGE),
            (new IER_TOKEN { elemLine = line }, IER_TOKEN_TYPE.IE_TT_LINE),
            (new IER_TOKEN { elemText = text }, IER_TOKEN_TYPE.IE_TT_TEXT),
            (new IER_TOKEN { elemFill = fill }, IER_TOKEN_TYPE.IE_TT_FILL),
        };
    }

    /// <summary>
    /// What the host does with a record: reads it by its kind, here back through the library's readers.
    /// </summary>
    private static void ReadRecord(Module1.TokenHeader* token, Module1.TokenData* data)
    {
        // A byte view of the block, used to read the line record by offset below.
        byte* record = (byte*)data;
        // The first int of the header is the record kind; kinds without a case are ignored.
        switch (*(int*)token)
        {
            case 4:
                var layer = new IER_LAYER();
                Module1.ToManaged(layer, (Module1.LayerRecord*)data);
                Console.WriteLine($"layer {layer.m_nIdent} \"{layer.m_szName}\" colour {layer.colorNumber}");
                break;
            case 6:
                // Begin point at 304 and end point at 320, each two doubles (x then y), as
                // ToNative(LineRecord) writes them.
                var points = new StringBuilder($"({*(double*)(record + 304)}, {*(double*)(record + 312)}) ({*(double*)(record + 320)}, {*(double*)(record + 328)})");
                // Pointer at 340 to the next points, two doubles per point; their count is the int
                // at 336.
                double* next = *(double**)(record + 340);
                for (int i = 0; i < *(int*)(record + 336); i++)
                {
                    points.Append($" ({next[2 * i]}, {next[2 * i + 1]})");
                }
                // Ident at 4, layer at 8 and the 256-byte name at 20 come from the common entity
                // header.
                Console.WriteLine($"line {*(int*)(record + 4)} \"{Module1.ToManagedString((Module1.TextField*)(record + 20))}\" on layer {*(int*)(record + 8)}: {points}");
                break;
            case 15:
                var text = new IER_TEXT();
                Module1.ToManaged(text, (Module1.TextRecord*)data);
                Console.WriteLine($"text {text.m_nIdent} \"{text.m_szName}\": {string.Join(" / ", Array.ConvertAll(text.m_pText, l => l.m_pText))}");
                break;
            case 17:
                var fill = new IER_FILL();
                Module1.ToManaged(fill, (Module1.FillRecord*)data, null);
                Console.WriteLine($"fill {fill.m_nIdent} \"{fill.m_szName}\": {string.Join(" ", Array.ConvertAll(fill.m_pLines, l => $"({l.m_ptBeg.x}, {l.m_ptBeg.y})-({l.m_ptEnd.x}, {l.m_ptEnd.y})"))}");
                break;
            case 24:
                var style = new IER_EDGE_STYLE();
                Module1.ToManaged(style, (Module1.EdgeStyleRecord*)data);
                Console.WriteLine($"edge style {style.m_identStylu}: segments {string.Join(" ", style.m_lSegment)}");
                break;
        }
    }
}
