using System;
using System.Collections.Generic;
using System.IO;
using fastJSON;

namespace Patcher
{
    public class ApplicationManifest
    {
        /// <summary>
        /// Names are normalized before insertion, so 'a\b.dll' and 'a/b.dll' collide and
        /// Dictionary.Add throws ArgumentException on the second one.
        /// </summary>
        public ApplicationManifest(string url, List<Resource> resources)
        {
            Url = url;
            Resources = new Dictionary<string, Resource>();
            foreach (var resource in resources)
            {
                resource.NormalizeName();
                Resources.Add(resource.Name, resource);
            }
        }

        public string Url { get; private set; }

        public Dictionary<string, Resource> Resources { get; private set; }

        public static ApplicationManifest FromDirectory(string path, bool includeSubDirs)
        {
            DirectoryInfo root = new DirectoryInfo(path);
            if (!root.Exists)
            {
                root.Create();
            }
            return Create(root, includeSubDirs);
        }

        private static ApplicationManifest Create(DirectoryInfo root, bool includeSubDirs)
        {
            List<Resource> resources = new List<Resource>();
            FileInfo[] files = root.GetFiles("*.*", includeSubDirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            foreach (FileInfo file in files)
            {
                if (!includeSubDirs && Directory.Exists(file.FullName)) continue;

                // Turns the absolute path into a forward-slash name relative to root. For example,
                // root C:\App and file C:\App\data\a.bin give '\data\a.bin', then 'data\a.bin',
                // then 'data/a.bin'.
                var resource = Resource.CreateFromFile(file.FullName.Replace(root.FullName, "").TrimStart('/', '\\').Replace("\\", "/"), file);
                resources.Add(resource);
            }
            return new ApplicationManifest(root.FullName, resources);
        }

        public bool Has(Resource resource)
        {
            return Resources.ContainsKey(resource.Name);
        }

        /// <summary>
        /// Precondition: Has(resource) is true, otherwise the indexer throws KeyNotFoundException.
        /// Size is compared first, so a different length decides the answer without reading Hash,
        /// which on a local resource hashes the whole file.
        /// </summary>
        public bool HasDifferentVersion(Resource resource)
        {
            Resource local = Resources[resource.Name];
            if (local.Size != resource.Size)
            {
                return true;
            }
            return !local.Hash.Equals(resource.Hash);
        }

        public List<Resource> AllResources()
        {
            return new List<Resource>(Resources.Values);
        }

        public string GetUrl(Resource resource)
        {
            return Url + "/" + resource.Name;
        }

        public static ApplicationManifest FromJson(string url, String json)
        {
            var jsonManifest = JSON.ToObject<JsonManifest>(json);
            foreach (var resource in jsonManifest.Resources)
            {
                resource.Url = url + resource.Name;
            }
            return new ApplicationManifest(url, jsonManifest.Resources);
        }

        public String ToJson()
        {
            var parameters = new JSONParameters();
            parameters.UseExtensions = false;
            parameters.ShowReadOnlyProperties = true;

            return JSON.ToNiceJSON(this, parameters);
        }
    }

    public class JsonManifest
    {
        public List<Resource> Resources;
    }
}
