// Stand-in for the maker's TreeLanguage library (not available): what a run of the language knows
// besides types.
namespace TreeLanguage.Core.LambdaEnvironment
{
    /// <summary>Information a run carries along with types; the stand-in carries none.</summary>
    public interface IExtraInfo { }

    public sealed class NoExtraInfo : IExtraInfo
    {
        public static readonly NoExtraInfo Instance = new NoExtraInfo();
    }
}
