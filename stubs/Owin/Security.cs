// Stand-in (stubs/) for Microsoft.Owin.Cors, Microsoft.Owin.Security.Jwt and System.Web.Http.Cors, not served here:
// only the members PollStudio calls. CORS allows every origin (the one policy PollStudio uses); a JWT bearer token
// is validated by the served JwtSecurityTokenHandler and its user set for the request.
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security.Jwt;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Threading.Tasks;

namespace Microsoft.Owin.Cors
{
	public class CorsOptions
	{
		public static readonly CorsOptions AllowAll = new CorsOptions();
	}

	public class CorsMiddleware : OwinMiddleware
	{
		public CorsMiddleware(OwinMiddleware next, CorsOptions options) : base(next) { }

		public override Task Invoke(IOwinContext context)
		{
			var origin = context.Request.GetHeader("Origin");
			var preflight = context.Request.GetHeader("Access-Control-Request-Method");
			if (origin != null)
				context.Response.AppendHeader("Access-Control-Allow-Origin", origin);
			if (origin == null || preflight == null || context.Request.Method != "OPTIONS")
				return Next.Invoke(context);

			context.Response.AppendHeader("Access-Control-Allow-Methods", preflight);
			context.Response.AppendHeader("Access-Control-Allow-Headers", context.Request.GetHeader("Access-Control-Request-Headers") ?? "");
			return Task.FromResult(0);
		}
	}
}

namespace Microsoft.Owin.Security.Jwt
{
	public class JwtBearerAuthenticationOptions
	{
		public TokenValidationParameters TokenValidationParameters { get; set; }
	}

	public class JwtBearerMiddleware : OwinMiddleware
	{
		private readonly JwtBearerAuthenticationOptions options;

		public JwtBearerMiddleware(OwinMiddleware next, JwtBearerAuthenticationOptions options) : base(next)
		{
			this.options = options;
		}

		public override Task Invoke(IOwinContext context)
		{
			var header = context.Request.GetHeader("Authorization");
			if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					context.Request.User = new JwtSecurityTokenHandler().ValidateToken(header.Substring(7).Trim(), options.TokenValidationParameters, out _);
				}
				catch (Exception)
				{
					// an invalid or expired token leaves the request anonymous
				}
			}
			return Next.Invoke(context);
		}
	}
}

namespace Owin
{
	public static class SecurityAppBuilderExtensions
	{
		public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options) => app.Use(typeof(CorsMiddleware), options);

		public static IAppBuilder UseJwtBearerAuthentication(this IAppBuilder app, JwtBearerAuthenticationOptions options) => app.Use(typeof(JwtBearerMiddleware), options);
	}
}

namespace System.Web.Http
{
	public static class CorsHttpConfigurationExtensions
	{
		// no controller carries a CORS attribute: the OWIN CORS middleware answers every origin
		public static void EnableCors(this HttpConfiguration config) { }
	}
}
