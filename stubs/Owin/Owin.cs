// Stand-in (stubs/) for the OWIN pieces PollStudio uses (Owin.IAppBuilder, Microsoft.Owin's OwinMiddleware and
// context, app.Use<T>()), which are not served here: only the members PollStudio calls, over System.Web's HttpContext.
using Microsoft.Owin;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Owin
{
	public interface IAppBuilder
	{
		IAppBuilder Use(object middleware, params object[] args);
	}

	public class AppBuilder : IAppBuilder
	{
		private readonly List<Tuple<Type, object[]>> middlewares = new List<Tuple<Type, object[]>>();

		// middleware: a type deriving from OwinMiddleware, built with (next, args...)
		public IAppBuilder Use(object middleware, params object[] args)
		{
			// Only a Type is taken here and built later by Build; Katana's AppBuilder also accepts
			// a delegate or a middleware instance, which this cast rejects.
			middlewares.Add(Tuple.Create((Type)middleware, args));
			return this;
		}

		public OwinMiddleware Build()
		{
			// The last middleware gets null as its next, where Katana ends the chain with a
			// handler that answers 404.
			OwinMiddleware next = null;
			for (int i = middlewares.Count - 1; i >= 0; i--)
			{
				var args = new List<object> { next };
				args.AddRange(middlewares[i].Item2);
				next = (OwinMiddleware)Activator.CreateInstance(middlewares[i].Item1, args.ToArray());
			}
			return next;
		}
	}

	public static class AppBuilderUseExtensions
	{
		public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args) => app.Use(typeof(T), args);
	}
}

namespace Microsoft.Owin
{
	public abstract class OwinMiddleware
	{
		protected OwinMiddleware(OwinMiddleware next) { Next = next; }
		protected OwinMiddleware Next { get; set; }
		public abstract Task Invoke(IOwinContext context);
	}

	public interface IOwinContext
	{
		IOwinRequest Request { get; }
		OwinContext Response { get; }
		HttpContext HttpContext { get; }
	}

	public interface IOwinRequest
	{
		string Method { get; }
		IPrincipal User { get; set; }
		string GetHeader(string name);
	}

	public class OwinContext : IOwinContext, IOwinRequest
	{
		public OwinContext(HttpContext httpContext)
		{
			HttpContext = httpContext;
			User = httpContext.User ?? new ClaimsPrincipal(new ClaimsIdentity());
		}

		public HttpContext HttpContext { get; }
		public IOwinRequest Request => this;
		public OwinContext Response => this;
		public string Method => HttpContext.Request.HttpMethod;
		public string GetHeader(string name) => HttpContext.Request.Headers[name];

		public IPrincipal User
		{
			get => HttpContext.User;
			set { HttpContext.User = value; Thread.CurrentPrincipal = value; }
		}

		public int StatusCode { set => HttpContext.Response.StatusCode = value; }
		public string ReasonPhrase { set { if (!string.IsNullOrEmpty(value)) HttpContext.Response.StatusDescription = value; } }
		public string ContentType { set => HttpContext.Response.ContentType = value; }
		public void AppendHeader(string name, string value) => HttpContext.Response.AppendHeader(name, value);
		public void Write(string text) => HttpContext.Response.Write(text);
	}
}
