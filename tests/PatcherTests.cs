/*
 * Tests the agent end to end and the patcher and manifest types directly. Each test runs on fresh
 * temp folders built from name and text pairs. Remote manifests are JSON built from each file's
 * name, MD5 hex and length. Directory scans produce local manifests. The Patch helper runs
 * FilePatcher and blocks until its observer records either the patched-file count or an exception,
 * and tests assert on that object's value or type.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BsgoAgent;
using Patcher;
using Xunit;

// the event stream test sets WebRequest's default proxy, which the whole process shares
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class PatcherTests
    {
        [Fact]
        public void MainPatchesTheFolderToTheRelease()
        {
            // The release changes a.txt, adds data/b.bin and keeps same.txt. The app also holds
            // old.txt, which the release lacks.
            string release = Folder("a.txt", "new", "data/b.bin", "binary!", "same.txt", "same");
            string app = Folder("a.txt", "old", "same.txt", "same", "old.txt", "gone");
            string[] names = { "a.txt", "data/b.bin", "same.txt" };
            string resources = string.Join(",", names.Select(n => Resource(n, File.ReadAllText(Path.Combine(release, n)))));
            File.WriteAllText(Path.Combine(release, "manifest.json"), "{\"Resources\":[" + resources + "]}");

            // Supplies the Enter that Main waits for after patching.
            Console.SetIn(new StringReader(Environment.NewLine));
            // A file URI whose folder is the release, so each resource is read beside the
            // manifest.
            Assert.Equal(0, Program.Main(new[] { new Uri(Path.Combine(release, "manifest.json")).AbsoluteUri, app }));

            // Afterwards the app must hold exactly the release's three files, so old.txt has to be
            // removed.
            Assert.Equal(names, Directory.GetFiles(app, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(app, f)).OrderBy(f => f, StringComparer.Ordinal));
            Assert.All(names, n => Assert.Equal(File.ReadAllText(Path.Combine(release, n)), File.ReadAllText(Path.Combine(app, n))));
        }

        [Fact]
        public void MainWithoutArgumentsReturnsOne()
        {
            Assert.Equal(1, Program.Main(new string[0]));
        }

        [Fact]
        public void PatchRefusesANameOutsideTheFolder()
        {
            // Folder() creates only parent, and app does not exist yet.
            string parent = Folder();
            string app = Path.Combine(parent, "app");

            Assert.IsType<InvalidOperationException>(Patch(app, Remote(parent, Resource("../outside.txt", "evil"))));
            // The patch must leave parent holding only app, with no outside.txt written next to
            // it.
            Assert.Equal(new[] { app }, Directory.GetFileSystemEntries(parent));
        }

        [Fact]
        public void PatchReportsAMissingFileAsDownloadException()
        {
            string release = Folder();
            // The release folder is empty, so the listed resource cannot be fetched.
            Assert.IsType<DownloadException>(Patch(Folder(), Remote(release, Resource("missing.bin", "missing"))));
        }

        [Fact]
        public void PatchOfEqualFoldersCompletesWithNoFiles()
        {
            string app = Folder("a.txt", "same");
            // A remote manifest taken from the same folder leaves nothing to patch, so the count
            // is 0.
            Assert.Equal(0, Patch(app, ApplicationManifest.FromDirectory(app, true)));
        }

        [Fact]
        public void FromDirectoryNamesSubfolderFilesWithSlashOnlyWhenAsked()
        {
            string dir = Folder("top.txt", "x", "sub/deep.txt", "y");
            Assert.Equal(new[] { "sub/deep.txt", "top.txt" }, ApplicationManifest.FromDirectory(dir, true).Resources.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(new[] { "top.txt" }, ApplicationManifest.FromDirectory(dir, false).Resources.Keys);
        }

        [Fact]
        public void HasDifferentVersionSeesASameSizeChangeByItsHash()
        {
            var local = ApplicationManifest.FromDirectory(Folder("a.txt", "old"), true);
            // "old" and "new" both have size 3, so only the MD5 hash can reveal the change.
            Assert.False(local.HasDifferentVersion(Remote("/release", Resource("a.txt", "old")).Resources["a.txt"]));
            Assert.True(local.HasDifferentVersion(Remote("/release", Resource("a.txt", "new")).Resources["a.txt"]));
        }

        [Fact]
        public void ToJsonHoldsEachFilesNameSizeAndMd5()
        {
            var json = JsonDocument.Parse(ApplicationManifest.FromDirectory(Folder("sub/deep.txt", "deep"), true).ToJson());
            var resource = json.RootElement.GetProperty("Resources").GetProperty("sub/deep.txt");

            Assert.Equal("sub/deep.txt", resource.GetProperty("Name").GetString());
            // Size is the byte length of "deep".
            Assert.Equal(4, resource.GetProperty("Size").GetInt64());
            Assert.Equal(Md5("deep"), resource.GetProperty("Hash").GetString());
        }

        /// <summary>
        /// Returns the int count from OnComplete or the Exception from OnException. The assertion
        /// fails if neither arrives within 30 seconds.
        /// </summary>
        private static object Patch(string app, ApplicationManifest remote)
        {
            var observer = new Observer();
            new FilePatcher().Patch(ApplicationManifest.FromDirectory(app, true), remote, observer);
            Assert.True(observer.Outcome.Task.Wait(TimeSpan.FromSeconds(30)));
            return observer.Outcome.Task.Result;
        }

        private static ApplicationManifest Remote(string release, string resource)
        {
            // The trailing slash makes the URI name the folder itself as the base for resource
            // names.
            return ApplicationManifest.FromJson(new Uri(release + "/").AbsoluteUri, "{\"Resources\":[" + resource + "]}");
        }

        private static string Resource(string name, string text)
        {
            // text.Length equals the UTF-8 byte size only for ASCII text, which is all these tests
            // use.
            return "{\"Name\":\"" + name + "\",\"Hash\":\"" + Md5(text) + "\",\"Size\":" + text.Length + "}";
        }

        private static string Md5(string text)
        {
            // Lowercase hex of the MD5 of the UTF-8 bytes, matching the hash format the manifest
            // tests compare against.
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }

        // a new temp folder holding the given pairs of relative name and text
        private static string Folder(params string[] files)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // The loop steps through name and text pairs. An odd count leaves a name with no text,
            // and files[i + 1] throws.
            for (int i = 0; i < files.Length; i += 2)
            {
                string path = Path.Combine(dir, files[i]);
                // Creates any parent folders first, so nested names like "data/b.bin" can be
                // written.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, files[i + 1]);
            }
            return dir;
        }

        private class Observer : IPatchProgressObserver
        {
            /// <summary>
            /// Typed object so it can hold either an int or an Exception. TrySetResult ignores
            /// later calls, so the first outcome wins.
            /// </summary>
            public readonly TaskCompletionSource<object> Outcome = new TaskCompletionSource<object>();

            public void OnProgress(long completedBytes, long totalBytes)
            {
            }

            public void OnComplete(int filesPatched)
            {
                Outcome.TrySetResult(filesPatched);
            }

            public void OnException(Exception e)
            {
                Outcome.TrySetResult(e);
            }
        }
    }
}
