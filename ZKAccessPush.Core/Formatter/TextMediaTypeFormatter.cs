/*
 * Lets Web API read and write request and response bodies as raw strings of type text/plain.
 * Reading buffers the whole body and decodes it as UTF-8, whatever charset the request declares.
 * Writing sends value.ToString() as UTF-8 bytes. Only the string type is accepted in either
 * direction, so actions that use this formatter take and return strings.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace ZKAccessPush.Core.Formatter
{
    public class TextMediaTypeFormatter : MediaTypeFormatter
    {
        public TextMediaTypeFormatter()
        {
            SupportedMediaTypes.Add(new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain"));
        }

        /// <summary>
        /// The returned task has already finished when the method returns, holding either the text
        /// or the exception from copying the stream.
        /// </summary>
        public override Task<object> ReadFromStreamAsync(System.Type type,
            Stream readStream, HttpContent content,
            IFormatterLogger formatterLogger)
        {
            TaskCompletionSource<object> tsc = new TaskCompletionSource<object>();

            try
            {
                MemoryStream ms = new MemoryStream();
                readStream.CopyTo(ms);
                var formDataRaw = Encoding.UTF8.GetString(ms.ToArray());
                tsc.SetResult(formDataRaw);
            }
            catch (System.Exception e)
            {
                tsc.SetException(e);
            }

            return tsc.Task;
        }
            
        public override Task WriteToStreamAsync(System.Type type,
                    object value, Stream writeStream, HttpContent content,
                    System.Net.TransportContext transportContext, CancellationToken cancellationToken)
        {
            // A null value throws here before anything is written.
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(value.ToString());
            return writeStream.WriteAsync(buffer, 0, buffer.Length, cancellationToken);
        }

        public override bool CanReadType(System.Type type)
        {
            return type == typeof(string);
        }

        public override bool CanWriteType(System.Type type)
        {
            return type == typeof(string);
        }
    }
}
