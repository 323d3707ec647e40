/*
 * Base class for the per-file steps that FilePatcher runs. Execute stores the completion and
 * failure callbacks and then calls the subclass's OnExecute. OnExecute must end by calling Done or
 * onFailed, either synchronously or later from another thread.
 */
using Patcher.WWW;
using log4net;
using System.Reflection;
using System;

namespace Patcher.FileActions
{
    internal enum FileActionType
    {
        Delete,
        Download
    }

    internal abstract class FileAction
    {
        protected static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void OnCompleted(FileAction action);

        public delegate void OnFailed(Exception exception);

        private OnCompleted onCompleted;

        protected OnFailed onFailed;

        public FileActionType ActionType { get; private set; }

        public bool IsDone { get; private set; }

        public abstract long FileSize { get; }

        public abstract string FileName { get; }

        protected FileAction(FileActionType actionType)
        {
            ActionType = actionType;
        }

        public void Execute(OnCompleted onCompleted, OnFailed onFailed)
        {
            // The callbacks are stored before OnExecute runs because a subclass may call Done
            // before OnExecute returns, as a delete does.
            this.onCompleted = onCompleted;
            this.onFailed = onFailed;

            try
            {
                OnExecute();
            }
            catch (Exception e)
            {
                // Only exceptions thrown synchronously by OnExecute arrive here; asynchronous
                // failures must be reported by the subclass itself.
                onFailed(e);
            }
        }

        protected abstract void OnExecute();

        protected void Done()
        {
            IsDone = true;
            onCompleted(this);
        }

        public abstract string GetMessage();
    }
}
