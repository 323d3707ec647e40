/*
 * Callbacks through which FilePatcher reports byte progress, completion and errors; they are
 * called from background threads.
 */
using System;

namespace Patcher
{
    public interface IPatchProgressObserver
    {
        void OnProgress(long completedBytes, long totalBytes);

        void OnComplete(int filesPatched);

        void OnException(Exception e);
    }
}
