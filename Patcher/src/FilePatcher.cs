/*
 * Brings a local folder in line with a remote manifest. Patch runs on a background task:
 * CompareManifests makes download actions for new or changed remote resources and delete actions
 * for local-only ones, and Process queues them. StartDownloads keeps up to
 * MAX_SIMULTANOUS_DOWNLOADS actions running. Each completion in OnDownloadDone frees a slot,
 * reports byte progress and starts the next action, until the queue is empty and nothing is
 * running. The queue and counters are shared between the task and pool threads and are guarded by
 * locking pendingFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Patcher.FileActions;
using System.Collections;

namespace Patcher
{
    public class FilePatcher
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int MAX_SIMULTANOUS_DOWNLOADS = 2;

        private IPatchProgressObserver observer;

        private readonly Queue<FileAction> pendingFiles = new Queue<FileAction>();

        private int RunningDownloads { get; set; }

        private int FilesPatched { get; set; }

        private int TotalFiles { get; set; }

        private long TotalBytes { get; set; }

        private long CompletedBytes { get; set; }

        public void Patch(ApplicationManifest localManifest, ApplicationManifest remoteManifest, IPatchProgressObserver observer)
        {
            if (localManifest == null) throw new ArgumentNullException("localManifest");
            if (remoteManifest == null) throw new ArgumentNullException("remoteManifest");

            this.observer = observer;

            // Comparison and the first actions run off the caller's thread, so Patch returns at
            // once. Results, including exceptions such as a resource outside the folder, arrive
            // only through the observer.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var actions = CompareManifests(localManifest, remoteManifest);
                    // With nothing to change, the observer gets OnComplete(0) and no progress
                    // call.
                    if (actions.Count == 0)
                    {
                        observer.OnComplete(0);
                        return;
                    }
                    FilesPatched = actions.Count;
                    Process(actions);
                }
                catch (Exception e)
                {
                    observer.OnException(e);
                }
            });
        }

        private List<FileAction> CompareManifests(ApplicationManifest localManifest, ApplicationManifest remoteManifest)
        {
            var actions = new List<FileAction>();

            foreach (var resource in remoteManifest.AllResources())
            {
                var url = localManifest.GetUrl(resource);
                // Every remote resource is checked before any action runs, so one bad name aborts
                // the whole patch rather than part of it.
                if (!IsWithinDirectory(localManifest.Url, url))
                {
                    throw new InvalidOperationException("Resource '" + resource.Name + "' resolves outside of the application folder");
                }

                if (!localManifest.Has(resource))
                {
                    logger.Debug("Local manifest does not contain resource: " + resource.Name);
                    actions.Add(new DownloadFileAction(url, resource));
                }
                else if (localManifest.HasDifferentVersion(resource))
                {
                    var localResource = localManifest.Resources[resource.Name];
                    logger.Debug("Local manifest has different version of resource '" + resource.Name + "' Remote: "
                            + resource.Hash + " (Size: " + resource.Size + ") Local: " + localResource.Hash + " (Size: " + localResource.Size + ")");
                    actions.Add(new DownloadFileAction(url, resource));
                }
            }
            foreach (var resource in localManifest.AllResources())
            {
                if (!remoteManifest.Has(resource))
                {
                    logger.Debug("Resource '" + resource.Name + "' is obsolete");
                    actions.Add(new DeleteFileAction(resource));
                }
            }
            return actions;
        }

        private static bool IsWithinDirectory(string baseDirectory, string path)
        {
            // The trailing separator stops a sibling folder from passing the prefix test. Base
            // C:\App becomes 'C:\App\', so 'C:\AppData\x' fails while 'C:\App\x' passes. A name
            // such as '../x.dll' resolves through GetFullPath to 'C:\x.dll' and also fails.
            var basePath = System.IO.Path.GetFullPath(baseDirectory).TrimEnd('/', '\\') + System.IO.Path.DirectorySeparatorChar;
            var fullPath = System.IO.Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private void Process(List<FileAction> actions)
        {
            TotalBytes = 0;
            CompletedBytes = 0;

            foreach (var action in actions)
            {
                TotalFiles++;
                pendingFiles.Enqueue(action);
                // Deletes add zero, so TotalBytes counts download sizes only; for example,
                // downloads of 100 and 300 bytes plus one delete give 400.
                TotalBytes += action.FileSize;
            }
            StartDownloads();
        }

        private void StartDownloads()
        {
            // A delete calls OnDownloadDone before Execute returns, which locks pendingFiles again
            // on the same thread and calls StartDownloads recursively. Monitor locks are
            // reentrant, so this nests rather than deadlocks.
            lock (pendingFiles)
            {
                while (RunningDownloads < MAX_SIMULTANOUS_DOWNLOADS && pendingFiles.Count > 0)
                {
                    StartDownload(pendingFiles.Dequeue());
                }
            }
        }

        private void StartDownload(FileAction action)
        {
            // Counted before Execute so that a synchronous completion decrements a value that
            // already includes this action.
            RunningDownloads++;
            action.Execute(OnDownloadDone, OnDownloadFailed);
        }

        private void OnDownloadFailed(Exception exception)
        {
            observer.OnException(exception);
        }

        private void OnDownloadDone(FileAction action)
        {
            // downloads finish on pool threads, so the counters and the queue are guarded like in StartDownloads
            lock (pendingFiles)
            {
                RunningDownloads--;
                CompletedBytes += action.FileSize;

                // When two or fewer actions are still queued, the remaining names are logged on
                // each completion.
                if (pendingFiles.Count <= MAX_SIMULTANOUS_DOWNLOADS)
                {
                    var leftFiles = "[" + string.Join(", ", pendingFiles.Select(f => f.FileName).ToArray()) + "]";
                    logger.Debug(string.Format("Download almost finished, just completed file '{0}', remaining files: {1}", action.FileName, leftFiles));
                }
                // The final progress call reports CompletedBytes equal to TotalBytes just before
                // OnComplete.
                if (pendingFiles.Count == 0 && RunningDownloads == 0)
                {
                    logger.Debug("All downloads have been completed");
                    observer.OnProgress(CompletedBytes, TotalBytes);
                    observer.OnComplete(FilesPatched);
                }
                else
                {
                    observer.OnProgress(CompletedBytes, TotalBytes);
                    StartDownloads();
                }
            }
        }
    }
}
