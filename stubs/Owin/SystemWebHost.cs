// Stand-in (stubs/) for Microsoft.Owin.Host.SystemWeb, not served here: a System.Web handler (registered for every
// path in Web.config) that runs the class named by the appSetting owin:appStartup once and drives the middleware
// chain it built for each request.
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
		private static readonly Lazy<OwinMiddleware> pipeline = new Lazy<OwinMiddleware>(() =>
		{
			var name = ConfigurationManager.AppSettings["owin:appStartup"].Split(',')[0].Trim();
			var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).First(t => t != null);
			var app = new AppBuilder();
			type.GetMethod("Configuration").Invoke(Activator.CreateInstance(type), new object[] { app });
			return app.Build();
		});

		public bool IsReusable => true;

		public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
		{
			var task = pipeline.Value.Invoke(new OwinContext(context));
			task.ContinueWith(t => cb?.Invoke(t), TaskContinuationOptions.ExecuteSynchronously);
			return task;
		}

		public void EndProcessRequest(IAsyncResult result) => ((Task)result).GetAwaiter().GetResult();

		public void ProcessRequest(HttpContext context) => EndProcessRequest(BeginProcessRequest(context, null, null));
	}
}
