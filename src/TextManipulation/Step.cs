using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace CefSharpScraper.TextManipulation
{
    public interface IGenericValue
    {
        string Name { get; }
        object Value { get; set; }
    }

    public enum StepType
    {
        /// <summary>
        /// The numbers are explicit so persisted step types stay stable across changes to this
        /// list.
        /// </summary>
        Slice = 0,
        Replace = 1,
        Regex = 2,
        DateTimeConversion = 3
    }
    
}
