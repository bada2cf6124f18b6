/*
 * Declares an internal enum of four result statuses for nodes, visible only inside this assembly.
 */
using Microsoft.AspNetCore.Mvc;
using ICDAPI.Models;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Unicode;
using Microsoft.AspNetCore.Authorization;
using ISearchedPhrasesStorage = ICDAPI.ISearchedPhrasesStorage;

namespace ICDAPI.Controllers
{
    internal enum NodeResultStatus
    {
        /// <summary>
        /// OK is the first member, so its value is zero and it is the default of an unset
        /// NodeResultStatus.
        /// </summary>
        OK,
        LanguageVersionNotAvailable,
        UnexpectedCode,
        UnsupportedType
    }
}
