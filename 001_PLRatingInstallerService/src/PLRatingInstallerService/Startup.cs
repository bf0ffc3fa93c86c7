using Microsoft.Owin.Cors;
using Owin;
using StructureMap;
using System.Web.Http;
using WebApi.DependencyResolver;

namespace PLRatingInstallerService
{
    class Startup
    {
        public static IContainer Container { get; set; }

        public void Configuration(IAppBuilder appBuilder)
        {
            var config = new HttpConfiguration();

            if (Container != null)
            {
                config.DependencyResolver = new StructureMapDependencyResolver(Container);
            }

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional });

            appBuilder.UseCors(CorsOptions.AllowAll);
            appBuilder.UseWebApi(config);
        }
    }
}
