/*
 * Declares the COM types for the Background Intelligent Transfer Service: the manager coclass, the
 * manager and job interfaces, and enums whose values must equal bits.h's. A manager creates a job,
 * files are added to it, and the job is polled through GetState. In BITS a new job starts
 * suspended and needs Resume, and a Transferred job needs Complete before its files are usable.
 */
namespace VelneRel
{
    using System;
    using System.Runtime.InteropServices;

    // Background Intelligent Transfer Service, as declared in the Windows SDK's bits.h. Only the
    // vtable slots up to the last method BitsClient calls are declared; their order is bits.h's.

    [ComImport, Guid("4991D34B-80A1-4291-83B6-3328366B9097")]
    internal class BackgroundCopyManager
    {
    }

    [ComImport, Guid("5CE34C0D-0DC9-4C1F-897C-DAA1B78CEE7C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBackgroundCopyManager
    {
        /// <summary>
        /// Without PreserveSig, a failing HRESULT is thrown as an exception, and bits.h's final out
        /// parameter, the job, becomes the return value.
        /// </summary>
        IBackgroundCopyJob CreateJob([MarshalAs(UnmanagedType.LPWStr)] string DisplayName, BitsJobType Type, out Guid pJobId);
        IBackgroundCopyJob GetJob(ref Guid jobID);
    }

    [ComImport, Guid("37668D37-507E-4160-9316-26306D150B12"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IBackgroundCopyJob
    {
        /// <summary>
        /// Methods typed with IntPtr still hold their vtable positions, but their data has to be
        /// marshaled by hand.
        /// </summary>
        void AddFileSet(uint cFileCount, IntPtr pFileSet);
        void AddFile([MarshalAs(UnmanagedType.LPWStr)] string RemoteUrl, [MarshalAs(UnmanagedType.LPWStr)] string LocalName);
        IntPtr EnumFiles();
        void Suspend();
        void Resume();
        void Cancel();
        void Complete();
        Guid GetId();
        BitsJobType GetType();
        void GetProgress(IntPtr pVal);
        void GetTimes(IntPtr pVal);
        BitsJobState GetState();
        IntPtr GetError();
        IntPtr GetOwner();
        void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string Val);
        IntPtr GetDisplayName();
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string Val);
        IntPtr GetDescription();
        void SetPriority(BitsJobPriority Val);
    }

    /// <summary>BG_JOB_TYPE.</summary>
    internal enum BitsJobType
    {
        Download = 0,
        Upload = 1,
        UploadReply = 2,
    }

    /// <summary>BG_JOB_PRIORITY.</summary>
    internal enum BitsJobPriority
    {
        Foreground = 0,
        High = 1,
        Normal = 2,
        Low = 3,
    }

    /// <summary>BG_JOB_STATE.</summary>
    internal enum BitsJobState
    {
        /// <summary>
        /// GetState returns the raw integer, so these values have to match bits.h exactly.
        /// </summary>
        Queued = 0,
        Connecting = 1,
        Transferring = 2,
        Suspended = 3,
        Error = 4,
        TransientError = 5,
        Transferred = 6,
        Acknowledged = 7,
        Canceled = 8,
    }

    /// <summary>
    /// This enum is not from bits.h; its two outcomes take the implicit values 0 and 1.
    /// </summary>
    internal enum BitsDownloadState
    {
        Completed,
        Failed,
    }
}
