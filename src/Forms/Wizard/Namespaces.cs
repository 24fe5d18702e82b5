// Namespaces that Utilities.cs imports and nothing in this build uses.
namespace Utilities.SQL { }

namespace CefSharpScraper.Forms.Interfaces { }
