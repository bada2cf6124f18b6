/*
 * Route constraints that accept a URL segment only when it is a known language code, one of the
 * configured minor version identifiers, or a residual keyword.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using OCT.Base;

namespace ICDAPI
{
    public class LanguageConstraint : IRouteConstraint
    {
        public bool Match(HttpContext httpContext, IRouter route, string routeKey, RouteValueDictionary values, RouteDirection routeDirection)
        {
            return Language.GetLanguage((string)values[routeKey]) is not null;
        }
    }

    public class MinorVersionConstraint : IRouteConstraint
    {
        private ServiceConfig _sConf;

        public MinorVersionConstraint(ServiceConfig conf)
        {
            _sConf = conf;
        }

        /// <summary>
        /// Uses an exact, case-sensitive comparison against the array filled while ServiceConfig
        /// loads ICD-11, so that loading must be complete before routing.
        /// </summary>
        public bool Match(HttpContext httpContext, IRouter route, string routeKey, RouteValueDictionary values, RouteDirection routeDirection)
        {
            string version = (string)values[routeKey];
            return _sConf.MinorVersionsArray.Contains(version);
        }
    }

    public class ResidualConstraint : IRouteConstraint
    {
        public bool Match(HttpContext httpContext, IRouter route, string routeKey, RouteValueDictionary values, RouteDirection routeDirection)
        {
            // Lowercasing first lets OTHER or Other match as well.
            string residual = ((string)values[routeKey]).ToLower();
            return residual == "other" || residual == "unspecified";
        }
    }
}
