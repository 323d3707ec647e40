/*
 * Blocking download helper: WaitForData waits for the response, copies the whole body into a byte
 * array and wraps it. Text decodes those bytes as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;

namespace Patcher.WWW
{
    public class WebData
    {
        public byte[] Bytes { get; private set; }

        public string Text
        {
            get
            {
                return Encoding.UTF8.GetString(Bytes);
            }
        }

        private WebData(byte[] data)
        {
            Bytes = data;
        }

        public static WebData WaitForData(WebRequest request)
        {
            // The using block disposes the response even when reading fails, and the exception
            // then propagates to WWWLoader's retry loop.
            using (var response = request.GetResponse())
            {
                var stream = response.GetResponseStream();
                var bytes = ReadFully(stream);
                stream.Close();
                return new WebData(bytes);
            }
        }

        private static byte[] ReadFully(Stream input)
        {
            // The whole body is held in memory, so memory use grows with the size of the resource.
            using (MemoryStream ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
