/*
 * Builds the OWIN pipeline. The exception middleware comes first so it wraps every later stage,
 * followed by JWT bearer validation, CORS allowing all origins, and Web API. Tokens are validated
 * against the issuer, audience and base64 secret from appSettings, the same settings
 * JwtTokenProvider signs with.
 */
using log4net.Config;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security.Jwt;
using Owin;
using System.Configuration;
using System.Web.Http;

namespace Aldabex.Config
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            var httpConfig = new HttpConfiguration();

            app.Use<GlobalExceptionMiddleware>();
            ConfigureOAuth(app);

            app.UseCors(CorsOptions.AllowAll);
            app.UseWebApi(httpConfig);

            // Routes, filters and formatters are added to the same configuration object that
            // UseWebApi was given.
            WebApiConfig.Register(httpConfig);

            // Loads log4net settings from the application configuration.
            XmlConfigurator.Configure();
        }

        public void ConfigureOAuth(IAppBuilder app)
        {
            Init();

            string issuer = ConfigurationManager.AppSettings["Issuer"];
            string audience = ConfigurationManager.AppSettings["Audience"];
            string audienceSecret = ConfigurationManager.AppSettings["AudienceSecret"];

            // A zero ClockSkew makes a token invalid the moment its expiry passes. The key comes
            // from the same base64 conversion used when tokens are issued.
            JwtBearerAuthenticationOptions OAuthBearerOptions = new JwtBearerAuthenticationOptions()
            {
                TokenValidationParameters = new TokenValidationParameters()
                {
                    IssuerSigningKey = new JwtTokenProvider().GetSymmetricSecurityKey(audienceSecret),
                    ValidIssuer = issuer,
                    ValidAudience = audience,
                    ValidateLifetime = true,
                    ClockSkew = System.TimeSpan.FromMinutes(0),
                }
            };

            app.UseJwtBearerAuthentication(OAuthBearerOptions);
        }

        public void Init()
        {
        }
    }
}
