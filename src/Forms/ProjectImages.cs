/*
 * Three enums numbering project button images, project tree node images and standard button kinds.
 * Each starts at zero and counts up without gaps.
 */
namespace CefSharpScraper.Forms
{
    public enum ProjectButtonImages
    {
        /// <summary>
        /// None is zero, so a default value means no image.
        /// </summary>
        None = 0,
        PlusSymbol = 1,
        SelectKind = 2,
        ResetKind = 3,
        AddToKind = 4,
        CreateKind = 5,
        Edit = 6,
        Delete = 7,
        Export = 8,
        Clear = 9,
        ArrowOutBlue = 10,
        ArrowMerge = 11,
        Duplicate = 12,
        Paste = 13,
        PlusSymbolGray = 14,
        ExportXML = 15,
        Rename = 16,
        Unlock = 17,
        Wizard = 18,
        ClearAll = 19,
        Tolerance = 20
    }
    public enum ProjectNodeImages
    {
        /// <summary>
        /// Unlike the button images, node images have no None entry, so a default value is
        /// Assignments.
        /// </summary>
        Assignments = 0,
        Scripts = 1,
        Databases = 2,
        Database = 3,
        Datatable = 4,
        Kinds = 5,
        Kind = 6,
        Gatherers = 7,
        Gatherer = 8,
        JavaScriptGatherer = 9,
        TextGatherer = 10,
        BooleanGatherer = 11,
        Document = 12,
        DataInputs = 13,
        Script = 14,
        SelectorScript = 15,
        Padlock = 16,
        Assignment = 17,
        DatabaseGear = 18,
        JavaScriptSelector = 19
    }
    public enum StandardProjectButtonType
    {
        /// <summary>
        /// Zero means no standard button.
        /// </summary>
        None = 0,
        Edit = 1,
        Delete = 2,
        SelectInBrowser = 3,
        Rename = 4
    }
}
