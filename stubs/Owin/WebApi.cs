// Stand-in (stubs/) for System.Web.Http.Owin (Microsoft.AspNet.WebApi.Owin), not served here: UseWebApi hands each
// request to Web API's HttpServer and writes its answer back. The request body is opened only when read, so an
// action may still take HttpContext's bufferless input stream itself.
using Microsoft.Owin;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Routing;

namespace System.Web.Http.Owin
{
	public class HttpMessageHandlerAdapter : OwinMiddleware
	{
		private readonly HttpConfiguration config;
		private readonly HttpMessageInvoker invoker;

		public HttpMessageHandlerAdapter(OwinMiddleware next, HttpConfiguration config) : base(next)
		{
			this.config = config;
			invoker = new HttpMessageInvoker(new HttpServer(config));
		}

		public override async Task Invoke(IOwinContext context)
		{
			var http = context.HttpContext.Request;
			var request = new HttpRequestMessage(new HttpMethod(http.HttpMethod), http.Url) { Content = new InputContent(http) };
			foreach (string name in http.Headers)
				if (!request.Headers.TryAddWithoutValidation(name, http.Headers[name]))
					request.Content.Headers.TryAddWithoutValidation(name, http.Headers[name]);
			request.SetRequestContext(new HttpRequestContext
			{
				Configuration = config,
				Principal = context.Request.User,
				Url = new UrlHelper(request),
				VirtualPathRoot = http.ApplicationPath,
				IsLocal = http.IsLocal
			});

			// Every answer, 404s included, is written back here and Next is never called; the Web
			// API adapter instead passes a request that matched no route on to the next
			// middleware.
			using (var response = await invoker.SendAsync(request, CancellationToken.None))
			{
				context.Response.StatusCode = (int)response.StatusCode;
				context.Response.ReasonPhrase = response.ReasonPhrase;
				foreach (var header in response.Headers)
					context.Response.AppendHeader(header.Key, string.Join(", ", header.Value));
				if (response.Content == null)
					return;
				foreach (var header in response.Content.Headers)
					if (header.Key == "Content-Type")
						context.Response.ContentType = string.Join(", ", header.Value);
					else if (header.Key != "Content-Length")
						context.Response.AppendHeader(header.Key, string.Join(", ", header.Value));
				var body = await response.Content.ReadAsByteArrayAsync();
				if (body.Length > 0) // Mono's response stream refuses an empty write
					context.HttpContext.Response.OutputStream.Write(body, 0, body.Length);
			}
		}

		private class InputContent : HttpContent
		{
			private readonly HttpRequest request;

			public InputContent(HttpRequest request) { this.request = request; }

			/// <summary>
			/// The body comes straight from the bufferless input stream, where the Web API adapter
			/// may buffer it by its host buffer policy.
			/// </summary>
			protected override Task<Stream> CreateContentReadStreamAsync() => Task.FromResult(request.GetBufferlessInputStream(true));

			protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
			{
				request.GetBufferlessInputStream(true).CopyTo(stream);
				return Task.FromResult(0);
			}

			protected override bool TryComputeLength(out long length)
			{
				length = request.ContentLength;
				return true;
			}
		}
	}
}

namespace Owin
{
	public static class WebApiAppBuilderExtensions
	{
		public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration) => app.Use(typeof(System.Web.Http.Owin.HttpMessageHandlerAdapter), configuration);
	}
}
