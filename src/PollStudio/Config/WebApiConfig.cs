/*
 * Sets up routing, global authorization, error handling and JSON output on the HttpConfiguration
 * that Startup passes in.
 */
using Aldabex.PollStudio.Controllers;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;

namespace Aldabex.Config
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            //enable cors origin requests
            config.EnableCors();
            // Attribute routes such as crypto/encrypt are mapped before the two conventional
            // routes.
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            // Paths with three segments after api, such as api/orders/list/5, reach this route,
            // since DefaultApi matches the shorter forms first.
            config.Routes.MapHttpRoute(
                name: "ActionBased",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            // Every action requires authorization unless it is marked AllowAnonymous, as the
            // download and view routes are.
            config.Filters.Add(new AuthorizeAttribute());
            config.Filters.Add(new CustomExceptionFilter());
            // GlobalExceptionHandler replaces the default handler for exceptions that nothing
            // earlier has handled.
            config.Services.Replace(typeof(IExceptionHandler), new GlobalExceptionHandler());

            var jsonFormatter = config.Formatters.JsonFormatter;
            jsonFormatter.SerializerSettings.PreserveReferencesHandling = Newtonsoft.Json.PreserveReferencesHandling.None;
            // With the XML formatter removed, JSON is the only response format.
            config.Formatters.Remove(config.Formatters.XmlFormatter);
            // Reference loops are skipped during serialization instead of raising an error.
            jsonFormatter.SerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
            jsonFormatter.SerializerSettings.Converters.Add(new Aldabex.PollStudio.Common.BsonJsonConverter());
        }
    }
}
