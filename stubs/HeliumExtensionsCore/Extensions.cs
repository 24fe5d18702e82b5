// Stand-in for the maker's HeliumExtensionsCore library (not available): the types that extension
// assemblies and the program share.
namespace HeliumExtensionsCore
{
    /// <summary>A database that an extension can use.</summary>
    public interface IDatabase { }
}
