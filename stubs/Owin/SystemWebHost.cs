// Stand-in (stubs/) for Microsoft.Owin.Host.SystemWeb, not served here: a System.Web handler (registered for every
// path in Web.config) that reads the appSetting owin:appStartup, runs that class's Configuration once and drives
// the middleware chain it built for each request.
using Owin;
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace Microsoft.Owin.Host.SystemWeb
{
    public class OwinHttpHandler : IHttpAsyncHandler
    {
        private static readonly Lazy<OwinMiddleware> pipeline = new Lazy<OwinMiddleware>(Build);

        private static OwinMiddleware Build()
        {
            var name = ConfigurationManager.AppSettings["owin:appStartup"];
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(name.Split(',')[0].Trim()))
                .First(t => t != null);
            var app = new AppBuilder();
            type.GetMethod("Configuration").Invoke(Activator.CreateInstance(type), new object[] { app });
            return app.Build();
        }

        public bool IsReusable { get { return true; } }

        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            var task = pipeline.Value.Invoke(new OwinContext(context));
            var tcs = new TaskCompletionSource<object>(extraData);
            task.ContinueWith(t =>
            {
                if (t.IsFaulted) tcs.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled) tcs.TrySetCanceled();
                else tcs.TrySetResult(null);
                if (cb != null) cb(tcs.Task);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return tcs.Task;
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            ((Task)result).GetAwaiter().GetResult();
        }

        public void ProcessRequest(HttpContext context)
        {
            EndProcessRequest(BeginProcessRequest(context, null, null));
        }
    }
}
