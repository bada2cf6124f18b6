using ICDAPI.Swagger;
using OCT.Base;
using Microsoft.AspNetCore.Mvc;
using OCT.QualifyingType;
using OCT.ValueSets;
using Microsoft.AspNetCore.Mvc.Rendering;
using OCT.SearchTable;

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
