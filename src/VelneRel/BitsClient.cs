/*
 * Runs file downloads through the Windows Background Intelligent Transfer Service and reports each
 * finished or failed one through the DownloadCompleted event. StartDownload takes one of three
 * paths. If the target file already exists, it finishes at once. If Cache.xml in the data folder
 * records a job for the same source URI and local path, it reattaches to that job. Otherwise it
 * creates and resumes a new low-priority job and records its ID there. A per-download timer then
 * polls the job, and on a final state RaiseDownloadCompleted stops the timer, drops the cache
 * entry and fires the event with the caller's state object.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;

using Sytato.Utility;

using NLog;

namespace VelneRel
{
    internal sealed class BitsClient
    {
        /// <summary>
        /// Per-download state handed to the progress timer as its state object; BitsJobId is a
        /// field so it can be passed by ref to the COM calls.
        /// </summary>
        private class DownloadData
        {
            public Uri SourceUri;
            public string LocalPath;
            public Guid BitsJobId;
            /// <summary>
            /// Kept so RaiseDownloadCompleted can dispose it and stop polling once a result is
            /// reported.
            /// </summary>
            public System.Threading.Timer CheckProgressTimer;
            public object UserState;
        }

        private static readonly Logger Log = LogManager.GetLogger("BitsClient");

        public event EventHandler<BitsDownloadCompletedEventArgs> DownloadCompleted;

        /// <summary>
        /// Folder that holds Cache.xml; it is created in the constructor so later saves have a
        /// directory to write into.
        /// </summary>
        readonly string m_strDataFolder;

        public BitsClient(string strDataFolder)
        {
            if (strDataFolder == null)
                throw new ArgumentNullException("strDataFolder");

            this.m_strDataFolder = strDataFolder;
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(this.m_strDataFolder);
        }

        // Synchronized with RaiseDownloadCompleted, which a timer calls on a pool thread: both read, change and
        // save the cache file.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StartDownload(string strDisplayName, Uri uriSource, string strLocalPath, object objState)
        {
            if (strDisplayName == null)
                throw new ArgumentNullException("strDisplayName");

            if (uriSource == null)
                throw new ArgumentNullException("uriSource");

            if (strLocalPath == null)
                throw new ArgumentNullException("strLocalPath");

            Log.Debug("Starting background download of '{0}' to '{1}'.", uriSource, strLocalPath);
            var data = new DownloadData { SourceUri = uriSource, LocalPath = strLocalPath, UserState = objState };

            // An existing file at the target path counts as a finished download, so the event is
            // raised synchronously inside this call before any timer exists; handlers must be
            // attached beforehand.
            if (File.Exists(data.LocalPath))
            {
                Log.Debug("File '{0}' is present; download has already completed.", data.LocalPath);
                this.RaiseDownloadCompleted(data, BitsDownloadState.Completed);
                return;
            }

            bool bFound = false;
            var bitsManager = (IBackgroundCopyManager)new BackgroundCopyManager();
            IBackgroundCopyJob job = null;

            // Looks for a job recorded for the same URI and path pair by an earlier call, which
            // may come from an earlier run since the cache is on disk.
            XmlElement elemCache = this.GetCacheXml();
            XmlElement elemFile = this.GetFileElement(elemCache, data);
            if (elemFile != null)
            {
                var strValue = elemFile.GetAttribute("guid");
                if (strValue != null)
                {
                    data.BitsJobId = new Guid(strValue);
                    try
                    {
                        // GetJob throws COMException when BITS does not know the ID; bFound then
                        // stays false and a fresh job replaces the stale one.
                        job = bitsManager.GetJob(ref data.BitsJobId);
                        Log.Debug("Found BITS job with ID {0}.", data.BitsJobId);
                        bFound = true;
                    }
                    catch (COMException)
                    {
                        // Ignore; we'll create a new job below
                    }
                }
            }

            if (!bFound)
            {
                Log.Debug("Creating new BITS job.");
                // CreateJob writes the new ID straight into data.BitsJobId, which the timer later
                // uses to find the job again.
                job = bitsManager.CreateJob(strDisplayName, BitsJobType.Download, out data.BitsJobId);
                job.AddFile("" + data.SourceUri, data.LocalPath);
                job.SetPriority(BitsJobPriority.Low);
                Log.Debug("Job ID is {0}; starting job.", data.BitsJobId);
                // BITS creates jobs suspended; Resume queues the transfer.
                job.Resume();

                // A stale entry whose job vanished is reused and only its guid is overwritten, so
                // no duplicate entry is added for the pair.
                if (elemFile == null)
                {
                    elemFile = elemCache.OwnerDocument.CreateElement("file");
                    elemFile.SetAttribute("uri", "" + data.SourceUri);
                    elemFile.SetAttribute("local-path", data.LocalPath);
                    elemCache.AppendChild(elemFile);
                }

                elemFile.SetAttribute("guid", data.BitsJobId.ToString());
                // Saved before the timer starts so that a later StartDownload for the same pair
                // can reattach to the running job.
                elemFile.OwnerDocument.Save(this.GetCacheXmlPath());
            }

            // Both COM references are dropped here; each timer tick opens its own manager and job.
            ReleaseComObject(ref job);
            ReleaseComObject(ref bitsManager);

            // First check after 5 seconds, then every 5 minutes until a final state is reported.
            data.CheckProgressTimer = new System.Threading.Timer(this.CheckProgressTimer, data,
                TimeSpan.FromSeconds(5.0), TimeSpan.FromMinutes(5.0));
        }

        /// <summary>
        /// Runs on a thread-pool thread. Job states other than Transferred, Error and Canceled
        /// match no case, so the timer keeps running for the next tick.
        /// </summary>
        private void CheckProgressTimer(object stateTimer)
        {
            var data = (DownloadData)stateTimer;
            Log.Debug("Checking status of BITS job {0}.", data.BitsJobId);

            var bitsManager = (IBackgroundCopyManager)new BackgroundCopyManager();
            IBackgroundCopyJob job = null;
            try
            {
                // A job that BITS no longer knows is reported as failed.
                job = bitsManager.GetJob(ref data.BitsJobId);
            }
            catch (COMException)
            {
                ReleaseComObject(ref bitsManager);
                this.RaiseDownloadCompleted(data, BitsDownloadState.Failed);
                return;
            }

            switch (job.GetState())
            {
                case BitsJobState.Transferred:
                    Log.Debug("Job {0} has completed.", data.BitsJobId);
                    // Complete makes BITS hand the downloaded file over at LocalPath, so it is
                    // called before the event is raised.
                    job.Complete();
                    this.RaiseDownloadCompleted(data, BitsDownloadState.Completed);
                    break;
                case BitsJobState.Error:
                    Log.Warn("Job {0} failed; cancelling.", data.BitsJobId);
                    // Cancelling discards the failed job instead of leaving it in the BITS queue.
                    job.Cancel();
                    this.RaiseDownloadCompleted(data, BitsDownloadState.Failed);
                    break;
                case BitsJobState.Canceled:
                    Log.Warn("Job {0} was already cancelled.", data.BitsJobId);
                    this.RaiseDownloadCompleted(data, BitsDownloadState.Failed);
                    break;
            }

            ReleaseComObject(ref job);
            ReleaseComObject(ref bitsManager);
        }

        /// <summary>
        /// StartDownload also calls this directly while holding the same instance lock; the
        /// Synchronized lock is re-entrant, so that call does not block.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void RaiseDownloadCompleted(DownloadData data, BitsDownloadState state)
        {
            DisposableUtility.Dispose(ref data.CheckProgressTimer);

            XmlElement elemCache = this.GetCacheXml();
            XmlElement elemFile = this.GetFileElement(elemCache, data);
            // Removing the entry makes a later StartDownload for the same pair start fresh instead
            // of looking up a finished job.
            if (elemFile != null)
            {
                elemCache.RemoveChild(elemFile);
                elemCache.OwnerDocument.Save(this.GetCacheXmlPath());
            }

            // Copied to a local so that a handler removed on another thread between the check and
            // the call cannot cause a null invocation.
            var eh = this.DownloadCompleted;
            if (eh != null)
            {
                Log.Debug("Raising DownloadCompleted event for '{0}' -> '{1}'.", data.SourceUri, data.LocalPath);
                eh(this, new BitsDownloadCompletedEventArgs(state, data.SourceUri, data.LocalPath, data.UserState));
            }
        }

        private string GetCacheXmlPath()
        {
            return Path.Combine(this.m_strDataFolder, "Cache.xml");
        }

        /// <summary>
        /// Returns the root cache element of the file on disk. When the file is missing, is not
        /// valid XML, or has another root name, it returns the root of a new in-memory document
        /// instead, and in the last case the file is deleted. Nothing is written until a caller
        /// saves.
        /// </summary>
        private XmlElement GetCacheXml()
        {
            string strPath = this.GetCacheXmlPath();
            XmlDocument doc = null;
            if (File.Exists(strPath))
            {
                try
                {
                    doc = new XmlDocument();
                    // With no resolver, loading fetches no external DTDs or entities.
                    doc.XmlResolver = null;
                    doc.Load(strPath);
                    if (doc.DocumentElement.Name != "cache")
                    {
                        File.Delete(strPath);
                        doc = null;
                    }
                }
                catch (XmlException)
                {
                    doc = null;
                }
            }

            if (doc == null)
            {
                doc = new XmlDocument();
                doc.AppendChild(doc.CreateElement("cache"));
            }

            return doc.DocumentElement;
        }

        private XmlElement GetFileElement(XmlElement elemCache, DownloadData data)
        {
            // Matches a file element whose uri and local-path attributes both equal the download's
            // values, each turned into an XPath literal by CreateXPathString.
            string strXPath =
                "file[@uri=" + XPathUtility.CreateXPathString("" + data.SourceUri) + " and " +
                    "@local-path=" + XPathUtility.CreateXPathString(data.LocalPath) + "]";
            // Returns null when no entry matches, and the first entry when several do.
            return (XmlElement)elemCache.SelectSingleNode(strXPath);
        }
        private void ReleaseComObject<T>(ref T obj) where T : class
        {
            if (obj != null)
            {
                // Loops until the wrapper's reference count reaches zero, then clears the caller's
                // variable so the released object is not used again.
                while (Marshal.ReleaseComObject(obj) != 0)
                {
                }
                obj = null;
            }
        }
    }

    /// <summary>
    /// Immutable payload for DownloadCompleted; UserState is the object passed to StartDownload and
    /// may be null.
    /// </summary>
    internal sealed class BitsDownloadCompletedEventArgs : EventArgs
    {
        private readonly BitsDownloadState m_state;
        private readonly Uri m_uriSource;
        private readonly string m_strLocalPath;
        private readonly object m_objState;

        internal BitsDownloadCompletedEventArgs(BitsDownloadState state, Uri uriSource, string strLocalPath, object objState)
        {
            if (uriSource == null)
                throw new ArgumentNullException("uriSource");

            if (strLocalPath == null)
                throw new ArgumentNullException("strLocalPath");

            this.m_state = state;
            this.m_uriSource = uriSource;
            this.m_strLocalPath = strLocalPath;
            this.m_objState = objState;
        }

        public BitsDownloadState State { get { return this.m_state; } }
        public Uri SourceUri { get { return this.m_uriSource; } }
        public string LocalPath { get { return this.m_strLocalPath; } }
        public object UserState { get { return this.m_objState; } }
    }
}
