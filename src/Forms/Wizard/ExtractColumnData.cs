using CefSharpScraper.Project;
using CefSharpScraper.TextManipulation;
using Utilities;

namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>An extract column that gathers from the elements of a selector.</summary>
    public class GatheringData
    {
        public NamedKind Selector { get; }
        public IUnion<Gatherer, TextGatherer> Gatherer { get; }
        public bool Download { get; }

        public GatheringData(NamedKind selector, IUnion<Gatherer, TextGatherer> gatherer, bool download)
        {
            Selector = selector;
            Gatherer = gatherer;
            Download = download;
        }
    }

    /// <summary>An extract column that takes the value of a variable.</summary>
    public class VariableData
    {
        public string VariableName { get; }

        public VariableData(string variableName)
        {
            VariableName = variableName;
        }
    }
}
