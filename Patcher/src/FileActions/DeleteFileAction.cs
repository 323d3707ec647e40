/*
 * Removes a local file that the remote manifest no longer lists. It completes synchronously inside
 * Execute and adds no bytes to progress because FileSize is zero.
 */
using System;
using System.IO;

namespace Patcher.FileActions
{
    class DeleteFileAction : FileAction
    {
        public Resource Resource { get; set; }
 
        public DeleteFileAction(Resource resource) : base(FileActionType.Delete)
        {
            Resource = resource;
        }

        public override long FileSize
        {
            get { return 0; }
        }

        public override string FileName
        {
            get { return Resource.Name; }
        }

        protected override void OnExecute()
        {
            logger.Debug("Deleting file '" + Resource.Url + "'");
            File.Delete(Resource.Url.Replace("file://", ""));
            Done();
        }

        public override string GetMessage()
        {
            return "Deleting local file '" + Resource.Name + "'";
        }
    }
}
