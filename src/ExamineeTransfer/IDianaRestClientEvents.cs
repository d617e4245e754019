/*
 * Declares an empty interface that COM sees as an IDispatch-only dispinterface with a fixed GUID.
 */
using System;
using System.Runtime.InteropServices;

namespace Soltenia
{
    [Guid("7E2C4B1A-3F5D-4E8A-9B6C-2D1F0A8E5C47"), ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDianaRestClientEvents
    {
    }
}
