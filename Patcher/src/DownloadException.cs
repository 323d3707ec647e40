/*
 * Defines an exception that wraps an inner exception with a message.
 */
using System;

namespace Patcher
{
    public class DownloadException : Exception
    {
        public DownloadException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
