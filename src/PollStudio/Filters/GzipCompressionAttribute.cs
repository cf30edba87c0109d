/*
 * Gzip-compresses each response body of actions carrying this filter. It uses the Ionic zlib
 * library and marks the result as gzip-encoded JSON.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Aldabex.PollStudio.Filters
{
    public class GzipCompressionAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext actionContext)
        {
            if (actionContext.Response != null)
            {
                // The body is read synchronously with .Result. A response without content becomes
                // an empty byte array, yet it is still labelled gzip.
                byte[] bJsonStr = actionContext.Response.Content == null ? null : actionContext.Response.Content.ReadAsByteArrayAsync().Result;
                byte[] bJsonZip = bJsonStr == null ? new byte[0] : CompressionHelper.GzipByte(bJsonStr);
                actionContext.Response.Content = new ByteArrayContent(bJsonZip);

                // The original Content-Type is replaced with application/json whatever the action
                // returned.
                actionContext.Response.Content.Headers.Remove("Content-Type");
                actionContext.Response.Content.Headers.Add("Content-encoding", "gzip");
                actionContext.Response.Content.Headers.Add("Content-Type", "application/json");
            }
            base.OnActionExecuted(actionContext);
        }
    }

    public class CompressionHelper
    {
        public static byte[] GzipByte(byte[] str)
        {
            // Null input returns null instead of an empty stream.
            if (str == null) return null;

            using (var output = new MemoryStream())
            {
                using (var gzip = new Ionic.Zlib.GZipStream(output, Ionic.Zlib.CompressionMode.Compress, Ionic.Zlib.CompressionLevel.BestSpeed))
                { gzip.Write(str, 0, str.Length); }
                // ToArray runs after the gzip stream is disposed, so the gzip trailer has been
                // flushed into the buffer.
                return output.ToArray();
            }

        }
    }
}
