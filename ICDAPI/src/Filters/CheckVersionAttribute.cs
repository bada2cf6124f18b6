using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ICDAPI.Filters
{
    /// <summary>
    /// Attribute that decorates action methods to confirm that a version number is specified in the header
    /// Returns BadRequest in case no version is specified in the request
    /// </summary>
    public class CheckVersionAttribute : ActionFilterAttribute
    {
       
        /// <summary>
        /// This runs after the action, just before its result executes. A missing APIVersion
        /// service or a null version string replaces the result with a 400.
        /// </summary>
        public override void OnResultExecuting(ResultExecutingContext context)
        {

            APIVersion version = context.HttpContext.RequestServices.GetService<APIVersion>();

            if (version?.TheVersionString == null)
            {
                context.Result = new BadRequestObjectResult("API-Version header missing");
            }

            base.OnResultExecuting(context); 



        }


    }
}
