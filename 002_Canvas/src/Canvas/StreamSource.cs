using System;
using System.IO;

namespace Canvas
{
    /// <summary>
    /// Class for loading an image with a stream.
    /// </summary>
    public sealed class StreamSource : IDisposable
    {
        /// <summary>
        /// The stream is neither stored nor read.
        /// </summary>
        public StreamSource(Stream stream)
        {
        }

        public void Dispose()
        {
        }
    }
}
