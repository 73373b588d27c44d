using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.ServiceInterface
{
    /// <summary>
    /// Serializes data for the streaming endpoint: with the BinaryFormatter, or as JSON when the
    /// service disables it, and gzipped unless the service disables compression.
    /// <see cref="StreamReceiver"/> reads it back.
    /// </summary>
    public static class StreamHelpers
    {
        public static Stream CreateStream<T>(T data, WcfServiceInfo serviceInfo)
        {
            var result = new MemoryStream();
            Stream target = serviceInfo.DisableGZipStreaming ? result : new GZipStream(result, CompressionMode.Compress, true);
            try
            {
                if (serviceInfo.DisableBinaryFormatterStreaming)
                {
                    using (var writer = new StreamWriter(target, new UTF8Encoding(false), 4096, true))
                    {
                        writer.Write(JsonConvert.SerializeObject(data));
                    }
                }
                else
                {
                    new BinaryFormatter().Serialize(target, data);
                }
            }
            finally
            {
                if (target != result)
                {
                    target.Dispose();
                }
            }
            result.Position = 0;
            return result;
        }
    }
}
