/*
 * Holds two Web API error hooks. GlobalExceptionHandler turns an unhandled exception into a
 * generic 500 with a JSON ErrorMessage body and an X-Error header. CustomExceptionFilter logs the
 * exception chain of a failing action and returns a 500 whose plain-text body is the joined
 * messages. For a CustomException, its Reference goes to the logger. If it wraps another
 * exception, its own message starts the text.
 */
using Aldabex.PollStudio.Dto;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Filters;

namespace Aldabex.Config
{
    public class GlobalExceptionHandler : ExceptionHandler
    {
        public override async System.Threading.Tasks.Task HandleAsync(ExceptionHandlerContext context, System.Threading.CancellationToken cancellationToken)
        {
            // The body is an ErrorMessage object written through content negotiation, and nothing
            // from the exception reaches the client.
            var errorResponse = context.Request.CreateResponse(HttpStatusCode.InternalServerError, new ErrorMessage("An unexpected error occured"));
            errorResponse.Headers.Add("X-Error", "An unexpected error occured");
            context.Result = new System.Web.Http.Results.ResponseMessageResult(errorResponse);
        }
    }

    public class CustomExceptionFilter : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            string reference = null;
            string message = null;
            Exception ex;

            if (actionExecutedContext.Exception is CustomException)
            {
                var e = (CustomException)actionExecutedContext.Exception;
                reference = e.Reference;

                if (e.InnerException != null)
                {
                    ex = e.InnerException;
                    // message starts as null, and concatenating onto null yields just the appended
                    // text.
                    message += e.Message;
                }
                else
                    ex = actionExecutedContext.Exception;
            }
            else
                ex = actionExecutedContext.Exception;

            // Walks to the innermost exception, appending each outer message with no separator.
            // For example, 'A' wrapping 'B' ends as 'AB' after the final append below.
            while (ex.InnerException != null)
            {
                message += ex.Message;
                ex = ex.InnerException;
            }

            if (ex is HttpResponseException)
            {
                var responseException = (HttpResponseException)ex;
                if (responseException.Response != null)
                    message += responseException.Response.ToString();
            }

            message += ex.Message;

            // Only the innermost exception is logged, passing 3 as the level argument and the
            // optional reference.
            Logger.Log(message, 3, ex, reference);

            // The client receives the same joined message that was logged.
            var resp = new HttpResponseMessage(HttpStatusCode.InternalServerError)
            {
                Content = new StringContent(message),
                ReasonPhrase = ""
            };
            actionExecutedContext.Response = resp;
        }
    }
}
