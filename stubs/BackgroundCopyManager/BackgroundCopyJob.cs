// Stand-in for the BITS service behind the BackgroundCopyManager interop types. Jobs live in this process (one
// list shared by every BackgroundCopyManagerClass, so EnumJobs recovers the jobs created earlier in the process).
// A job holds one file; Resume starts a background thread that downloads the http(s): or file: URI into a
// temporary "BIT*.tmp" file beside the destination, reports state and progress, and calls the notify interface
// (JobModification on each state change and about once a second while transferring, JobTransferred, JobError).
// Complete() renames the temporary file to the destination. Network failures and HTTP 408/5xx are transient
// errors retried after MinimumRetryDelay; anything else is a permanent error. A resumed transfer starts the file again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace BackgroundCopyManager
{
    public class BackgroundCopyManagerClass : IBackgroundCopyManager
    {
        internal static readonly List<BackgroundCopyJob> Jobs = new List<BackgroundCopyJob>();

        /// <summary>
        /// Type is ignored and every job downloads, where BITS would create an upload job for the
        /// upload types.
        /// </summary>
        public void CreateJob(string DisplayName, BG_JOB_TYPE Type, out Guid pJobId, out IBackgroundCopyJob ppJob)
        {
            var job = new BackgroundCopyJob(DisplayName);
            lock (Jobs)
            {
                Jobs.Add(job);
            }
            job.GetId(out pJobId);
            ppJob = job;
        }

        /// <summary>
        /// dwFlags is ignored and the jobs of every user are listed; in BITS a flag of 0 lists only
        /// the current user's jobs, and listing all users' jobs takes BG_JOB_ENUM_ALL_USERS.
        /// </summary>
        public void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum)
        {
            lock (Jobs)
            {
                ppEnum = new JobEnum(new List<IBackgroundCopyJob>(Jobs));
            }
        }
    }

    internal class BackgroundCopyJob : IBackgroundCopyJob, IBackgroundCopyFile
    {
        private const uint NotifyTransferred = 0x1, NotifyError = 0x2, NotifyModification = 0x8;
        private const ulong SizeUnknown = ulong.MaxValue;
        private static readonly TimeSpan MinimumRetryDelay = TimeSpan.FromSeconds(600);

        private readonly object _sync = new object();
        private readonly object _transferLock = new object();
        private readonly Guid _id = Guid.NewGuid();
        private readonly string _displayName;
        private string _remoteName;
        private string _localName;
        private string _tempName;
        private BG_JOB_STATE _state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
        private ulong _bytesTotal = SizeUnknown;
        private ulong _bytesTransferred;
        private uint _notifyFlags = NotifyTransferred | NotifyError;
        private object _notifyInterface;
        private object _run; // token of the transfer thread allowed to run; null when none may

        internal BackgroundCopyJob(string displayName)
        {
            _displayName = displayName;
        }

        #region IBackgroundCopyJob

        public void AddFile(string RemoteUrl, string LocalName)
        {
            // Neither the URL's scheme nor a full local path is checked here, though BITS's
            // AddFile checks both, and a second call replaces the job's file where BITS would add
            // another.
            lock (_sync)
            {
                _remoteName = RemoteUrl;
                _localName = LocalName;
                _tempName = Path.Combine(Path.GetDirectoryName(LocalName), "BIT" + _id.ToString("N").Substring(0, 8).ToUpperInvariant() + ".tmp");
            }
        }

        public void EnumFiles(out IEnumBackgroundCopyFiles pEnum)
        {
            lock (_sync)
            {
                pEnum = new FileEnum(_remoteName == null ? new List<IBackgroundCopyFile>() : new List<IBackgroundCopyFile> { this });
            }
        }

        public void Resume()
        {
            object token;
            lock (_sync)
            {
                // A job without a file still starts here and then fails in its thread, where
                // BITS's Resume refuses it with BG_E_EMPTY.
                CheckNotFinal();
                if (_state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED || IsRunning(_state)) return;
                _state = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
                _run = token = new object();
                Monitor.PulseAll(_sync);
            }
            new Thread(() => Run(token)) { IsBackground = true, Name = "BITS " + _displayName }.Start();
        }

        public void Suspend()
        {
            lock (_sync)
            {
                CheckNotFinal();
                if (_state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED) return;
                _state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
                _run = null;
                Monitor.PulseAll(_sync);
            }
        }

        public void Cancel()
        {
            lock (_sync)
            {
                CheckNotFinal();
                _state = BG_JOB_STATE.BG_JOB_STATE_CANCELLED;
                _run = null;
                Monitor.PulseAll(_sync);
            }
            Forget();
            DeleteTempIfIdle();
        }

        public void Complete()
        {
            lock (_sync)
            {
                // Any state but transferred throws here, as InvalidOperationException rather than
                // the COMException an interop failure gives; BITS also completes jobs that are not
                // fully transferred, renaming only the finished files (BG_S_PARTIAL_COMPLETE).
                if (_state != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED) throw new InvalidOperationException("BG_E_INVALID_STATE: " + _state);
                if (File.Exists(_localName)) File.Delete(_localName);
                File.Move(_tempName, _localName);
                _state = BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED;
            }
            Forget();
        }

        public void GetId(out Guid pVal)
        {
            pVal = _id;
        }

        public void GetProgress(out _BG_JOB_PROGRESS pVal)
        {
            lock (_sync)
            {
                pVal = new _BG_JOB_PROGRESS { BytesTotal = _bytesTotal, BytesTransferred = _bytesTransferred };
            }
        }

        public void GetState(out BG_JOB_STATE pVal)
        {
            lock (_sync) pVal = _state;
        }

        public void GetDisplayName(out string pVal)
        {
            pVal = _displayName;
        }

        public void SetNotifyFlags(uint Val)
        {
            lock (_sync) _notifyFlags = Val;
        }

        public void SetNotifyInterface(object Val)
        {
            lock (_sync) _notifyInterface = Val;
        }

        #endregion

        #region IBackgroundCopyFile (the job's one file)

        public void GetRemoteName(out string pVal)
        {
            pVal = _remoteName;
        }

        public void GetLocalName(out string pVal)
        {
            pVal = _localName;
        }

        #endregion

        #region Transfer thread

        private void Run(object token)
        {
            while (true)
            {
                if (!Advance(token, BG_JOB_STATE.BG_JOB_STATE_CONNECTING)) break;
                var context = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE;
                Exception failure = null;
                var finished = false;
                lock (_transferLock)
                {
                    try
                    {
                        finished = Transfer(token, ref context);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                }
                if (failure == null)
                {
                    if (finished && Advance(token, BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)) Notify(NotifyTransferred, null);
                    break;
                }
                var error = CopyError.From(failure, context);
                if (error.Transient)
                {
                    // Transient errors are retried without end here; BITS turns them into a
                    // permanent error once the job's no-progress timeout passes.
                    if (!Advance(token, BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR)) break;
                    lock (_sync)
                    {
                        if (_run == token) Monitor.Wait(_sync, MinimumRetryDelay);
                    }
                    continue;
                }
                if (Advance(token, BG_JOB_STATE.BG_JOB_STATE_ERROR)) Notify(NotifyError, error);
                break;
            }
            DeleteTempIfIdle();
        }

        /// <summary>
        /// Copies the remote file into the temporary file. False when the job was suspended or cancelled meanwhile.
        /// </summary>
        private bool Transfer(object token, ref BG_ERROR_CONTEXT context)
        {
            var uri = new Uri(_remoteName);
            Stream source;
            long length;
            if (uri.IsFile)
            {
                source = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                length = source.Length;
            }
            else
            {
                context = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_GENERAL_TRANSPORT;
                var response = WebRequest.Create(uri).GetResponse();
                source = response.GetResponseStream();
                length = response.ContentLength;
            }
            using (source)
            {
                context = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE;
                using (var target = new FileStream(_tempName, FileMode.Create, FileAccess.Write))
                {
                    lock (_sync)
                    {
                        if (_run != token) return false;
                        _state = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING;
                        _bytesTotal = length < 0 ? SizeUnknown : (ulong)length;
                        _bytesTransferred = 0;
                    }
                    Notify(NotifyModification, null);
                    var buffer = new byte[65536];
                    var lastNotify = DateTime.UtcNow;
                    while (true)
                    {
                        context = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE;
                        var n = source.Read(buffer, 0, buffer.Length);
                        if (n <= 0) break;
                        context = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE;
                        target.Write(buffer, 0, n);
                        lock (_sync)
                        {
                            if (_run != token) return false;
                            _bytesTransferred += (ulong)n;
                        }
                        var now = DateTime.UtcNow;
                        if (now - lastNotify > TimeSpan.FromSeconds(1))
                        {
                            lastNotify = now;
                            Notify(NotifyModification, null);
                        }
                    }
                    lock (_sync)
                    {
                        if (length >= 0 && _bytesTransferred < (ulong)length)
                        {
                            context = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE;
                            throw new IOException("The connection closed before the whole file was received.");
                        }
                        _bytesTotal = _bytesTransferred;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Moves the job to the state if the thread holding the token may still run it, and reports the change.
        /// </summary>
        private bool Advance(object token, BG_JOB_STATE state)
        {
            lock (_sync)
            {
                if (_run != token) return false;
                _state = state;
                if (state == BG_JOB_STATE.BG_JOB_STATE_ERROR) _run = null;
            }
            Notify(NotifyModification, null);
            return true;
        }

        /// <summary>
        /// Calls the notify interface, if the flags ask for this notification. Failures of the callback are ignored.
        /// </summary>
        private void Notify(uint kind, IBackgroundCopyError error)
        {
            IBackgroundCopyCallback callback;
            uint flags;
            lock (_sync)
            {
                callback = _notifyInterface as IBackgroundCopyCallback;
                flags = _notifyFlags;
            }
            // BG_NOTIFY_DISABLE (0x4) is not honoured here; in BITS it stops all notifications.
            if (callback == null || (flags & kind) == 0) return;
            try
            {
                if (kind == NotifyTransferred) callback.JobTransferred(this);
                else if (kind == NotifyError) callback.JobError(this, error);
                else callback.JobModification(this, 0);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Helpers

        private static bool IsRunning(BG_JOB_STATE state)
        {
            return state == BG_JOB_STATE.BG_JOB_STATE_QUEUED || state == BG_JOB_STATE.BG_JOB_STATE_CONNECTING ||
                   state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING || state == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR;
        }

        private void CheckNotFinal()
        {
            if (_state == BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED || _state == BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                throw new InvalidOperationException("BG_E_INVALID_STATE: " + _state);
        }

        /// <summary>
        /// Acknowledged and cancelled jobs leave the list of jobs.
        /// </summary>
        private void Forget()
        {
            lock (BackgroundCopyManagerClass.Jobs)
            {
                BackgroundCopyManagerClass.Jobs.Remove(this);
            }
        }

        /// <summary>
        /// A cancelled job's temporary file is deleted by Cancel or, while a transfer still holds it, by that transfer.
        /// </summary>
        private void DeleteTempIfIdle()
        {
            lock (_sync)
            {
                if (_state != BG_JOB_STATE.BG_JOB_STATE_CANCELLED || _tempName == null) return;
            }
            if (!Monitor.TryEnter(_transferLock)) return;
            try
            {
                if (File.Exists(_tempName)) File.Delete(_tempName);
            }
            catch (IOException)
            {
            }
            finally
            {
                Monitor.Exit(_transferLock);
            }
        }

        #endregion
    }

    internal class CopyError : IBackgroundCopyError
    {
        private BG_ERROR_CONTEXT _context;
        private int _code;
        private string _description;

        internal bool Transient { get; private set; }

        /// <summary>
        /// HTTP errors become BG_E_HTTP_ERROR_xxx (0x80190000 + status); other failures keep their HRESULT.
        /// </summary>
        internal static CopyError From(Exception ex, BG_ERROR_CONTEXT context)
        {
            var error = new CopyError { _context = context, _code = ex.HResult, _description = ex.Message };
            var web = ex as WebException;
            var http = web == null ? null : web.Response as HttpWebResponse;
            if (http != null)
            {
                var status = (int)http.StatusCode;
                error._context = BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE;
                error._code = unchecked((int)0x80190000) + status;
                error._description = string.Format("HTTP status {0}: {1}", status, http.StatusDescription);
                error.Transient = status == 408 || status >= 500;
            }
            else if (web != null)
            {
                error.Transient = true;
            }
            else
            {
                error.Transient = context == BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE && ex is IOException &&
                                  !(ex is FileNotFoundException) && !(ex is DirectoryNotFoundException);
            }
            return error;
        }

        public void GetError(out BG_ERROR_CONTEXT pContext, out int pCode)
        {
            pContext = _context;
            pCode = _code;
        }

        /// <summary>
        /// LanguageId is ignored and the exception's message comes back as is; BITS returns the
        /// description in the requested language.
        /// </summary>
        public void GetErrorDescription(uint LanguageId, out string pErrorDescription)
        {
            pErrorDescription = _description;
        }
    }

    internal class CopyEnum<T> where T : class
    {
        private readonly List<T> _items;
        private int _position;

        internal CopyEnum(List<T> items)
        {
            _items = items;
        }

        /// <summary>
        /// One item is fetched whatever celt asks, where BITS's enumerators return up to celt
        /// items.
        /// </summary>
        public void Next(uint celt, ref T rgelt, ref uint pceltFetched)
        {
            rgelt = _position < _items.Count ? _items[_position++] : null;
            pceltFetched = rgelt == null ? 0u : 1u;
        }

        public void GetCount(out uint puCount)
        {
            puCount = (uint)_items.Count;
        }

        public void Reset()
        {
            _position = 0;
        }
    }

    internal class JobEnum : CopyEnum<IBackgroundCopyJob>, IEnumBackgroundCopyJobs
    {
        internal JobEnum(List<IBackgroundCopyJob> items) : base(items)
        {
        }
    }

    internal class FileEnum : CopyEnum<IBackgroundCopyFile>, IEnumBackgroundCopyFiles
    {
        internal FileEnum(List<IBackgroundCopyFile> items) : base(items)
        {
        }
    }
}
