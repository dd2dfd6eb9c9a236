// A stand-in for the desktop study application (ProgID SytatoDLS.LbxApplication), which VelneRel
// opens a reading's passage in. It shows nothing: it keeps its window state in a field and
// appends each SetState and each command it gets as a line to %TEMP%\LbxApplication-commands.txt.
namespace SytatoDLS
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using VelneRel;

    [ComVisible(true), Guid("CE74E073-CC3A-4263-932E-09929D74742F"), ProgId("SytatoDLS.LbxApplication"), ClassInterface(ClassInterfaceType.None)]
    public sealed class LbxApplication : ILbxWindowState, ILbxExecuteCommand
    {
        private static readonly string s_strLogPath = Path.Combine(Path.GetTempPath(), "LbxApplication-commands.txt");
        private UtilWindowStateFlags m_state;

        public UtilWindowStateFlags GetState(UtilWindowStateFlags mask)
        {
            return this.m_state & mask;
        }

        public void SetState(UtilWindowStateFlags value, UtilWindowStateFlags mask)
        {
            this.m_state = (this.m_state & ~mask) | (value & mask);
            AppendLine(string.Format("SetState|value={0}|mask={1}", value, mask));
        }

        public void ExecuteCommand(string strCommand, IntPtr pReserved)
        {
            AppendLine(strCommand);
        }

        private static void AppendLine(string strLine)
        {
            File.AppendAllText(s_strLogPath, strLine + Environment.NewLine);
        }
    }
}
