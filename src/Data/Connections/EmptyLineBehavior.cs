/*
 * Numbered choices for how an empty line is treated when rows are read.
 */
namespace CefSharpScraper.Data.Connections
{
    public enum EmptyLineBehavior
    {
        NoColumns = 0,
        EmptyColumn = 1,
        Ignore = 2,
        EndOfFile = 3
    }
}
