/*
 * Replaces one local file with the bytes of a remote resource. OnExecute removes any existing file
 * and starts an asynchronous fetch; the success callback runs on a pool thread, writes the bytes
 * and calls Done. Failures from the fetch or from writing reach the patcher through onFailed.
 */
using System;
using Patcher.WWW;
using System.IO;

namespace Patcher.FileActions
{
    class DownloadFileAction : FileAction
    {
        private string Path { get; set; }

        private Resource NewResource { get; set; }

        public DownloadFileAction(string path, Resource newResource) : base(FileActionType.Download) 
        {
            Path = path.Replace("file://", "");
            NewResource = newResource;
        }

        public override long FileSize
        {
            get { return NewResource.Size; }
        }


        public override string FileName
        {
            get { return NewResource.Name; }
        }

        protected override void OnExecute()
        {
            if (File.Exists(Path))
            {
                logger.Debug("Deleting existing resource '" + Path + "'");
                File.Delete(Path);
            }
            WWWLoader.Load(NewResource.Url, OnFileDownloaded, OnDownloadFailed);
        }

        private void OnDownloadFailed(Exception exception)
        {
            onFailed(exception);
        }

        private void OnFileDownloaded(WebData data)
        {
            try
            {
                if (File.Exists(Path))
                {
                    logger.Debug("Deleting existing resource '" + Path + "'");
                    File.Delete(Path);
                }
                logger.Debug("Saving downloaded file '" + NewResource.Url + "'");
                // Creates missing parent folders, for example 'data/sub' for a resource that first
                // appears in a new subdirectory.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                File.WriteAllBytes(Path, data.Bytes);
                Done();
            }
            catch (Exception e)
            {
                // Catching here keeps write errors from escaping into WWWLoader, which would only
                // log them as a retry warning and report no failure.
                onFailed(e);
            }
        }

        public override string GetMessage()
        {
            return "Downloading file '" + NewResource.Name + "'";
        }
    }
}
