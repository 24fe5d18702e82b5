/*
 * Stores a project folder and combines it with a caller-supplied database and cancellation token
 * into a new SS.EvaluationContext on each call.
 */
using SS = HeliumExtensionsCore;
using System.Threading;

namespace CefSharpScraper.Lambda
{
    public class ExtensionData
    {
        public string ProjectFolder { get; }

        public ExtensionData(string projectFolder)
        {
            ProjectFolder = projectFolder;
        }

        public SS.EvaluationContext ToEvaluationContext(SS.IDatabase database, CancellationToken cancellationToken) => new SS.EvaluationContext(ProjectFolder, database, cancellationToken);
    }
}
