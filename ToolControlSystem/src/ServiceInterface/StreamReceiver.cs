/*
 * Decodes streamed payloads by undoing gzip first when it is enabled, then reading the content as
 * JSON or with the BinaryFormatter. The two flags are copied once from the preferences at
 * construction, so they must agree with how the service wrote the stream, or decoding fails.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Newtonsoft.Json;

namespace ToolControlSystem.ServiceInterface
{
    /// <summary>
    /// Reads data written by <see cref="StreamHelpers.CreateStream{T}"/>, with the compression and
    /// serializer settings of the service's preferences.
    /// </summary>
    public class StreamReceiver
    {
        private readonly bool mDisableGZipStreaming;
        private readonly bool mDisableBinaryFormatterStreaming;

        public StreamReceiver(ServicePreferences preferences)
        {
            mDisableGZipStreaming = preferences.DisableGZipStreaming;
            mDisableBinaryFormatterStreaming = preferences.DisableBinaryFormatterStreaming;
        }

        /// <summary>
        /// The given stream is left open.
        /// </summary>
        public T ExtractData<T>(Stream stream)
        {
            // The GZipStream is opened with leaveOpen true, so disposing it in the finally block
            // still leaves the caller's stream open.
            Stream source = mDisableGZipStreaming ? stream : new GZipStream(stream, CompressionMode.Decompress, true);
            try
            {
                if (mDisableBinaryFormatterStreaming)
                {
                    // UTF-8 is fixed and byte-order-mark detection is off, which matches the
                    // BOM-less UTF-8 that StreamHelpers writes.
                    using (var reader = new StreamReader(source, Encoding.UTF8, false, 4096, true))
                    {
                        return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                    }
                }
                return (T)new BinaryFormatter().Deserialize(source);
            }
            finally
            {
                if (source != stream)
                {
                    source.Dispose();
                }
            }
        }
    }
}
