/*
 * Prefixes every controller's routes with one shared template: selectors that already have an
 * attribute route get the prefix combined in front of it, and selectors with none take the prefix
 * alone as their route.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Routing;

namespace Fendevo.NetCore.O3App.WebApi.Models
{
    /// <summary>
    /// 给所有控制器的路由加上公共前缀
    /// </summary>
    public class RouteConvention : IApplicationModelConvention
    {
        private readonly AttributeRouteModel _centralPrefix;

        public RouteConvention(IRouteTemplateProvider routeTemplateProvider)
        {
            _centralPrefix = new AttributeRouteModel(routeTemplateProvider);
        }

        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers)
            {
                foreach (var selector in controller.Selectors.Where(o => o.AttributeRouteModel != null))
                {
                    selector.AttributeRouteModel = AttributeRouteModel.CombineAttributeRouteModel(_centralPrefix, selector.AttributeRouteModel);
                }
                // Runs after the first loop, which leaves every existing attribute route non-null,
                // so it reaches only the selectors that had no route at the start.
                foreach (var selector in controller.Selectors.Where(o => o.AttributeRouteModel == null))
                {
                    selector.AttributeRouteModel = new AttributeRouteModel(_centralPrefix);
                }
            }
        }
    }
}
