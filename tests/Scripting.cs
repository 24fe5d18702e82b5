/*
 * Runs the language's built-ins outside the GUI. ProjectFixture gives each test instance a new
 * project in its own folder, with a context built by Scripting.Context. That context uses a
 * recording browser, an editor that ignores edits and a temporary database. Call looks up a global
 * by name, applies it to completed argument actions and passes the result to Run, which also
 * performs any action the built-in returns.
 */
using System.Threading;
using CefSharpScraper.Data;
using CefSharpScraper.Lambda;
using CefSharpScraper.Project;
using CefSharpShared;
using CefSharpShared.States;
using LambdaGUI.Forms;
using LambdaGUI.Utils;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.UnitTests
{
    /// <summary>A new project in a folder of its own, with a scraping context on it.</summary>
    public abstract class ProjectFixture : System.IDisposable
    {
        /// <summary>
        /// A new folder per fixture instance; the project files are written straight into it, not
        /// into a subfolder.
        /// </summary>
        protected readonly string Folder = Isolated.NewHome();
        protected readonly ScraperProject Project;
        /// <summary>
        /// Built on Project, so it is disposed before the project.
        /// </summary>
        protected readonly ScraperContext Context;

        protected ProjectFixture()
        {
            Project = ScraperProject.Create(Folder, "Shop");
            Context = Scripting.Context(Project);
        }

        /// <summary>
        /// Disposes in reverse order of creation, context then project, and deletes the folder
        /// last.
        /// </summary>
        public void Dispose()
        {
            Context.Dispose();
            Project.Dispose();
            System.IO.Directory.Delete(Folder, true);
        }
    }

    /// <summary>Runs the scripting environment's built-ins as the language would call them.</summary>
    static class Scripting
    {
        /// <summary>
        /// A top-element editor whose Edit ignores every element and which uses no synchronization
        /// context.
        /// </summary>
        class Editor : ITopElementEditor
        {
            public ISyncContext SyncContext => NoSyncContext.Instance;
            public void Edit(ITopElement element) { }
        }

        /// <summary>
        /// Wraps one ScrapingBrowser in a FullRecordingBrowser, whose Logged event and recorded
        /// elements the runtime tests use.
        /// </summary>
        public static ScraperContext Context(ScraperProject project) =>
            new ScraperContext(HeliumConverter.Instance, project, new Editor(), Countable.Unit(new FullRecordingBrowser(new ScrapingBrowser())), 1,
                new SavedState.SavedElements(new SynchronizationContext()), new TemporaryDatabase());

        /// <summary>Applies the global to the arguments and performs the action it gives, if it gives one.</summary>
        public static IStackResult<ILambdaValue> Call(IContext context, string name, params IStackAction<ILambdaValue>[] args) =>
            Run(context, ((IBuiltInElement)HeliumCoreEnvironment.Instance.Get(name)).Thunk.Continue(f => ((ILambdaFunction)f).ApplyTo(args.AsCountable())));

        /// <summary>
        /// If the action ends in a SimpleAction, that action is performed and its result becomes
        /// the result; any other value completes as it is. Runs without cancellation.
        /// </summary>
        public static IStackResult<ILambdaValue> Run(IContext context, IStackAction<ILambdaValue> action) =>
            StackMonad.Run(action.Continue(v => v is SimpleAction performed ? performed.Run() : StackMonad.Complete(v)), context, CancellationToken.None);

        /// <summary>
        /// Each overload wraps a plain value as an already completed action, the form in which
        /// built-ins take their arguments.
        /// </summary>
        public static IStackAction<ILambdaValue> Value(string text) => StackMonad.Complete<ILambdaValue>(StringValue.Create(text));
        public static IStackAction<ILambdaValue> Value(double number) => StackMonad.Complete<ILambdaValue>(NumberValue.Create(number));
        public static IStackAction<ILambdaValue> Value(bool flag) => StackMonad.Complete<ILambdaValue>(BooleanValue.Create(flag));
        public static IStackAction<ILambdaValue> Value(ILambdaValue value) => StackMonad.Complete(value);

        /// <summary>
        /// Runs the action with a null context, so it suits only actions that need none, such as
        /// literal values taken from a query row.
        /// </summary>
        public static T Read<T>(IStackAction<ILambdaValue> action) => StackMonad.Run(action.GetLiteralValue<T>(), null, CancellationToken.None).Value;
    }
}
