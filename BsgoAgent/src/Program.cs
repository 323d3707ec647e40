/*
 * Patches a local application folder to match a release whose JSON manifest is fetched from a URL,
 * and reports the result on the console and as tracked events. Main checks the arguments and sets
 * up logging. Run starts the manifest download and blocks on the finished event. The download
 * callback builds a remote manifest from the JSON and a local one from the folder, and hands both
 * to FilePatcher with this object as the progress observer. The observer callbacks set finished
 * (and failed on error), so Run can wake and choose the exit code.
 */
namespace BsgoAgent
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;

    using Patcher;
    using Patcher.WWW;

    using log4net;
    using log4net.Config;

    public class Program : IPatchProgressObserver
    {
        /// <summary>
        /// Starts unset; only OnComplete and OnException set it, so Run waits forever if neither is
        /// ever called.
        /// </summary>
        private readonly ManualResetEvent finished = new ManualResetEvent(false);

        private bool failed;

        public static int Main(string[] args)
        {
            // Anything but exactly two arguments prints the usage and exits with 1, before logging
            // is configured.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: BsgoAgent <manifest url> <application folder>");
                return 1;
            }

            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            return new Program().Run(args[0], args[1]);
        }

        private int Run(string manifestUrl, string folder)
        {
            // resources are served beside the manifest
            string url = manifestUrl.Substring(0, manifestUrl.LastIndexOf('/') + 1);
            WWWLoader.Load(manifestUrl, data => this.OnManifestLoaded(url, folder, data), this.OnException);
            this.finished.WaitOne();

            // events are uploaded in the background and die with the process
            Console.WriteLine("Press Enter to exit");
            // Tests feed a newline on standard input so this returns.
            Console.ReadLine();
            return this.failed ? 1 : 0;
        }

        private void OnManifestLoaded(string url, string folder, WebData data)
        {
            // Exceptions from parsing the manifest, scanning the folder or starting the patch go
            // to OnException, which sets finished so Run still wakes.
            try
            {
                ApplicationManifest remoteManifest = ApplicationManifest.FromJson(url, data.Text);
                ApplicationManifest localManifest = ApplicationManifest.FromDirectory(folder, true);
                new FilePatcher().Patch(localManifest, remoteManifest, this);
            }
            catch (Exception exception)
            {
                this.OnException(exception);
            }
        }

        public void OnProgress(long completedBytes, long totalBytes)
        {
            Console.WriteLine("Patched " + completedBytes + " of " + totalBytes + " bytes");
        }

        public void OnComplete(int filesPatched)
        {
            Console.WriteLine("Patch complete, " + filesPatched + " files patched");
            EventStream.Instance.Track(new Dictionary<string, object> { { "event", "patch_completed" }, { "files", filesPatched } });
            this.finished.Set();
        }

        public void OnException(Exception e)
        {
            Console.WriteLine("Patch failed: " + e.Message);
            EventStream.Instance.Track(new Dictionary<string, object> { { "event", "patch_failed" }, { "error", e.Message } });
            // failed is set before finished is signalled, so Run reads the final value once
            // WaitOne returns.
            this.failed = true;
            this.finished.Set();
        }
    }
}
