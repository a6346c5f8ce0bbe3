// Stand-in for the BITS COM interop assembly (BackgroundCopyManager): the interfaces, enums and structs of the
// Background Intelligent Transfer Service that MsBitsWrapper uses, in BITS's shape, as plain managed types.
// BITS is not available here; BackgroundCopyManagerClass (BackgroundCopyJob.cs) does the transfers itself.
using System;

namespace BackgroundCopyManager
{
    /// <summary>
    /// Only the download type exists here; BITS also has upload (1) and upload-reply (2) jobs.
    /// </summary>
    public enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD = 0,
    }

    public enum BG_JOB_STATE
    {
        BG_JOB_STATE_QUEUED = 0,
        BG_JOB_STATE_CONNECTING = 1,
        BG_JOB_STATE_TRANSFERRING = 2,
        BG_JOB_STATE_SUSPENDED = 3,
        BG_JOB_STATE_ERROR = 4,
        BG_JOB_STATE_TRANSIENT_ERROR = 5,
        BG_JOB_STATE_TRANSFERRED = 6,
        BG_JOB_STATE_ACKNOWLEDGED = 7,
        BG_JOB_STATE_CANCELLED = 8,
    }

    public enum BG_ERROR_CONTEXT
    {
        BG_ERROR_CONTEXT_LOCAL_FILE = 4,
        BG_ERROR_CONTEXT_REMOTE_FILE = 5,
        BG_ERROR_CONTEXT_GENERAL_TRANSPORT = 6,
    }

    /// <summary>
    /// BITS's BG_JOB_PROGRESS also carries FilesTotal and FilesTransferred, which this struct
    /// lacks.
    /// </summary>
    public struct _BG_JOB_PROGRESS
    {
        /// <summary>ulong.MaxValue (BG_SIZE_UNKNOWN) until the size of the remote file is known.</summary>
        public ulong BytesTotal;
        public ulong BytesTransferred;
    }

    public interface IBackgroundCopyManager
    {
        void CreateJob(string DisplayName, BG_JOB_TYPE Type, out Guid pJobId, out IBackgroundCopyJob ppJob);
        void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum);
    }

    /// <summary>
    /// Has a subset of BITS's IBackgroundCopyJob, which also offers GetId, GetError, priority and
    /// timeout methods.
    /// </summary>
    public interface IBackgroundCopyJob
    {
        void AddFile(string RemoteUrl, string LocalName);
        void EnumFiles(out IEnumBackgroundCopyFiles pEnum);
        void Suspend();
        void Resume();
        void Cancel();
        void Complete();
        void GetProgress(out _BG_JOB_PROGRESS pVal);
        void GetState(out BG_JOB_STATE pVal);
        void GetDisplayName(out string pVal);
        void SetNotifyFlags(uint Val);
        void SetNotifyInterface(object Val);
    }

    public interface IBackgroundCopyFile
    {
        void GetRemoteName(out string pVal);
        void GetLocalName(out string pVal);
    }

    public interface IBackgroundCopyError
    {
        void GetError(out BG_ERROR_CONTEXT pContext, out int pCode);
        void GetErrorDescription(uint LanguageId, out string pErrorDescription);
    }

    public interface IBackgroundCopyCallback
    {
        void JobTransferred(IBackgroundCopyJob pJob);
        void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError pError);
        void JobModification(IBackgroundCopyJob pJob, uint dwReserved);
    }

    public interface IEnumBackgroundCopyJobs
    {
        void Next(uint celt, ref IBackgroundCopyJob rgelt, ref uint pceltFetched);
        void GetCount(out uint puCount);
        void Reset();
    }

    public interface IEnumBackgroundCopyFiles
    {
        void Next(uint celt, ref IBackgroundCopyFile rgelt, ref uint pceltFetched);
        void GetCount(out uint puCount);
        void Reset();
    }
}
