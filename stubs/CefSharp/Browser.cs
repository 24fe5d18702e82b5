// Stand-in for CefSharp and the maker's browser layer CefSharpShared (not available): a browser is a
// renderer, so this plain stand-in loads no pages; it lets the program's code that handles browsers run.
namespace CefSharp
{
    /// <summary>A frame of a page.</summary>
    public interface IFrame { }
}

namespace CefSharpShared
{
    /// <summary>A browser whose state can be read.</summary>
    public interface IReadOnlyBrowser { }
}

namespace CefSharpShared.States
{
    /// <summary>A browser that records the states it goes through.</summary>
    public class FullRecordingBrowser { }
}
