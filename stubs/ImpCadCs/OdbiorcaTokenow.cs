// Stand-in for the import engine's receiver base class: the engine calls OdbierzToken once for
// each element it has parsed. Here the caller (the example or a test) plays the engine.
namespace ImpCadCs;

using System;

public class OdbiorcaTokenow : IDisposable
{
    /// <summary>The native pointer the receiver was created with.</summary>
    protected readonly IntPtr m_pNative;

    public OdbiorcaTokenow(IntPtr p)
    {
        m_pNative = p;
    }

    public virtual void OdbierzToken(IE_TYPES.IER_TOKEN pToken, IE_TYPES.IER_TOKEN_TYPE TypToken)
    {
    }

    public void Dispose()
    {
    }
}
