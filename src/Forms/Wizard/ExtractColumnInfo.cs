/*
 * Describes one extracted column as a name plus one of two data sources: gathering data built from
 * a selector, a gatherer and a download flag, or a variable name. The private constructor leaves
 * the two static factories as the only way to build one.
 */
using CefSharpScraper.Project;
using CefSharpScraper.TextManipulation;
using Utilities;

namespace CefSharpScraper.Forms.Wizard
{
    public class ExtractColumnInfo
    {
        public string ColumnName { get; }
        public IUnion<GatheringData, VariableData> Data { get; }

        private ExtractColumnInfo(string columnName, IUnion<GatheringData, VariableData> data)
        {
            this.ColumnName = columnName;
            this.Data = data;
        }

        public static ExtractColumnInfo Gatherer(
            string columnName,
            NamedKind selector,
            IUnion<CefSharpScraper.Project.Gatherer, TextGatherer> gatherer,
            bool download)
        {
            // The gathering case is wrapped with Union.Unit.
            return new ExtractColumnInfo(
                columnName,
                Union.Unit<GatheringData, VariableData>(
                    new GatheringData(selector, gatherer, download)));
        }

        public static ExtractColumnInfo Variable(string columnName, string variableName)
        {
            // The variable case is wrapped with Union.Error, passing a VariableData.
            return new ExtractColumnInfo(
                columnName,
                Union.Error<GatheringData, VariableData>(new VariableData(variableName)));
        }
    }
}
