using System.Web.Http;
using WebApi.DependencyResolver;
using Owin;
using StructureMap;
using Microsoft.Owin.Cors;

namespace PLRatingWorkstation
{
    class Startup
    {
        public static IContainer Container { get; set; }

        // This code configures Web API. The Startup class is specified as a type
        // parameter in the WebApp.Start method.
        public void Configuration(IAppBuilder appBuilder)
        {
            // Configure Web API for self-host.
            var config = new HttpConfiguration();

            if (Container != null)
            {
                config.DependencyResolver = new StructureMapDependencyResolver(Container);
            }

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            appBuilder.UseCors(CorsOptions.AllowAll);
            appBuilder.UseWebApi(config);
        }
    }
}
