/*
 * Describes one file by relative Name, Url, Size and MD5 Hash. For local files the hash is
 * computed on first read from the file the Url points to, while remote entries carry it from JSON.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using fastJSON;

namespace Patcher
{
    public class Resource
    {
        public string Name { get; set; }

        private string hash;
        
        public string Hash
        {
            get
            {
                // An explicitly set non-empty hash is kept; otherwise Url must name a readable
                // local file, or File.OpenRead throws.
                if (string.IsNullOrEmpty(hash))
                {
                    hash = Md5(Url.Replace("file://", ""));
                }
                return hash;
            }
            set { hash = value; }
        }
      
        public string Url { get; set; }

        public long Size { get; set; }

        public void NormalizeName()
        {
            Name = Name.Replace("\\", "/");
        }

        public static Resource CreateFromFile(string name, FileInfo file)
        {
            return new Resource() { Name = name, Url = "file://" + file.FullName, Size = file.Length };
        }

        private static string Md5(string filename)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filename))
                {
                    // Produces 32 lowercase hex characters; for example, bytes 0A 1B become
                    // '0a1b'.
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
                }
            }
        }
    }
}
