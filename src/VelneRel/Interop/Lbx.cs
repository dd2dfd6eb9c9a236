namespace VelneRel
{
    using System;
    using System.Runtime.InteropServices;

    // The desktop study application's COM interfaces (ProgID SytatoDLS.LbxApplication).
    // stubs/LbxApplication links this file. The CLR hands an in-process managed COM server back
    // as the managed object itself, so these types are public and marked TypeIdentifier: the
    // stand-in's copies are then the same types as VelneRel's (type equivalence).

    [ComImport, TypeIdentifier, Guid("292E4111-34F3-4FE3-B899-BB65598EDDE4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILbxWindowState
    {
        UtilWindowStateFlags GetState(UtilWindowStateFlags mask);
        void SetState(UtilWindowStateFlags value, UtilWindowStateFlags mask);
    }

    [ComImport, TypeIdentifier, Guid("518DFC1C-F37C-4C4B-9F05-A6A4270679A5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILbxExecuteCommand
    {
        void ExecuteCommand([MarshalAs(UnmanagedType.BStr)] string strCommand, IntPtr pReserved);
    }

    [Flags, TypeIdentifier("8DF3B319-DA74-4ABC-B68C-E41FA8F63BB8", "VelneRel.UtilWindowStateFlags")]
    public enum UtilWindowStateFlags
    {
        utilWindowStateVisible = 0x1,
        utilWindowStateActive = 0x2,
        utilWindowStateMinimized = 0x4,
    }
}
