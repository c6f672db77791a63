/*
 * Registers a RouteConvention built from the given route template, so MVC gives controller routes
 * one shared prefix.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Fendevo.NetCore.O3App.WebApi.Models;

namespace Fendevo.NetCore.O3App.WebApi.Extensions
{
    public static class MvcOptionsExtensions
    {
        /// <summary>
        /// mvc route公共前缀拓展
        /// </summary>
        /// <param name="opts"></param>
        /// <param name="routeAttribute"></param>
        public static void UseCentralRoutePrefix(this MvcOptions opts, IRouteTemplateProvider routeAttribute)
        {
            // Inserting at index 0 puts this convention ahead of any already registered, so it is
            // applied first.
            opts.Conventions.Insert(0, new RouteConvention(routeAttribute));
        }
    }
}
