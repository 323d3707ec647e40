/*
 * Fetches a URL on a thread-pool thread. It delivers either the whole body to the completion
 * callback or, after repeated failures, a DownloadException to the failure callback. Each Load
 * creates its own loader instance, which holds the two callbacks for that one request.
 */
using System;
using System.Net;
using System.Threading;
using System.Reflection;
using log4net;

namespace Patcher.WWW
{
    public class WWWLoader
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void OnDownloadComplete(WebData result);

        public delegate void OnDownloadFailed(Exception exception);

        private const int MAX_RETRIES = 3;

        private readonly OnDownloadComplete onDownloadComplete;

        private readonly OnDownloadFailed onDownloadFailed;

        public static void Load(string url, OnDownloadComplete onDownloadComplete, OnDownloadFailed onDownloadFailed)
        {
            var loader = new WWWLoader(onDownloadComplete, onDownloadFailed);
            ThreadPool.QueueUserWorkItem(loader.LoadAsync, url);
        }

        private WWWLoader(OnDownloadComplete onDownloadComplete, OnDownloadFailed onDownloadFailed)
        {
            this.onDownloadComplete = onDownloadComplete;
            this.onDownloadFailed = onDownloadFailed;
        }

        private void LoadAsync(object urlObject)
        {
            string url = (string)urlObject;

            int retries = 0;
            bool success = false;
            Exception lastException = null;

            // retries is compared before it is incremented, so the body runs with retries 1, 2 and
            // 3, giving at most MAX_RETRIES attempts.
            while (!success && retries++ < MAX_RETRIES)
            {
                try
                {
                    WebRequest request = WebRequest.Create(url);
                    var httpRequest = request as HttpWebRequest;
                	if(httpRequest != null) httpRequest.KeepAlive = false;

                    var result = WebData.WaitForData(request);
                    // success is set before the callback, so an exception thrown by the callback
                    // is caught and logged but causes neither a re-download nor a failure report.
                    success = true;
                    
                    if (onDownloadComplete != null)
                    {
                        onDownloadComplete(result);
                    }
                }
                catch (Exception e)
                {
                    lastException = e;
                    logger.Warn(string.Format("Download of file '{0}' failed, retrying... ({1})", url, retries));
                }
            }
            if (!success)
            {
                // lastException holds the error from the final attempt.
                onDownloadFailed(new DownloadException("Error downloading file at url " + url, lastException));
            }
        }
    }
}
