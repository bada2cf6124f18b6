/*
 * Content configuration types: an abstract base and one concrete kind holding names to include.
 */
using ICDAPI.Swagger;
using OCT.Base;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace ICDAPI.Models
{
    public abstract class ContentConfiguration
    {
    }

    public class EntityContentConfiguration : ContentConfiguration
    {
        public string[] Include { get; set; }
    }
}
