/*
 * OWIN middleware that wraps every later stage of the pipeline. It ignores cancellations and turns
 * any other exception into a logged 500 with a fixed JSON error body. Only the deepest exception
 * is logged, together with the Reference when the caught exception is a CustomException.
 */
using Aldabex.PollStudio.Dto;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using Microsoft.Owin;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Aldabex.Config
{
    public class GlobalExceptionMiddleware : OwinMiddleware
    {
        public GlobalExceptionMiddleware(OwinMiddleware next) : base(next)
        {
        }

        public override async Task Invoke(IOwinContext context)
        {
            try
            {
                // A cancelled request is swallowed here, so it is neither logged nor given an
                // error response.
                await Next.Invoke(context);
            }
            catch (OperationCanceledException)
            {
            }
            catch (CustomException ex)
            {
                HandleException(ex, context);
            }
            catch (Exception ex)
            {
                HandleException(ex, context);
            }
        }

        private void HandleException(Exception ex, IOwinContext context)
        {
            string reference = null;
            Exception exception;

            if (ex is CustomException)
            {
                var e = (CustomException)ex;
                reference = e.Reference;
                // A CustomException that wraps another exception is unwrapped first, and the loop
                // below then continues to the deepest cause.
                exception = e.InnerException != null ? e.InnerException : ex;
            }
            else
                exception = ex;

            while (exception.InnerException != null)
                exception = exception.InnerException;

            Logger.Log(exception.ToString(), 3, exception, reference);

            // Status, reason and content type are set before the body is written, because headers
            // must precede the body. The message matches the one GlobalExceptionHandler returns.
            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            context.Response.ReasonPhrase = "Internal Server Error";
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(new ErrorMessage("An unexpected error occured")));
        }
    }
}
