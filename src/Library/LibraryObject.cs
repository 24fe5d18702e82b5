/*
 * Holds one library context at a time for a JavaScript host, whose callbacks arrive as
 * IJavascriptCallback arguments. createContext must run first: every other member but gc relies on
 * the Context or Serializer it sets, and it destroys any earlier context before building the new
 * one. The new Serializer is also published through static state on
 * HeliumLambdaToUniversalConverter and StackMonadExtensions, which DestroyContext resets.
 */
using CefSharp;
using CefSharpScraper.Lambda;
using CefSharpScraper.Project;
using System;
using System.Linq;
using System.Threading.Tasks;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Library
{
    public class LibraryObject
    {
        /// <summary>
        /// Factory called once per createContext, yielding a fresh context each time.
        /// </summary>
        private readonly Func<ILibraryContext> GetContext;
        /// <summary>
        /// Set only when createContext prepared the context for execution, so teardown knows to
        /// switch it back to edition first.
        /// </summary>
        private bool PreparedForExecution;
        private ILibraryContext Context;
        private Serializer Serializer;
        private System.Threading.CancellationTokenSource CancelTokenSource;

        public LibraryObject(Func<ILibraryContext> getContext)
        {
            this.GetContext = getContext;
        }

        /// <summary>
        /// Runs only when a context exists; cancels pending work before resetting shared static
        /// state, then disposes the context and the token source.
        /// </summary>
        private void DestroyContext()
        {
            if (Context != null)
            {
                CancelTokenSource.Cancel();
                HeliumLambdaToUniversalConverter.Serializer = null;
                StackMonadExtensions.AllowAsyncActions = false;
                if (PreparedForExecution)
                {
                    Context?.PrepareForEdition().Wait();
                    PreparedForExecution = false;
                }
                Context?.Dispose();
                Context = null;
                CancelTokenSource?.Dispose();
                CancelTokenSource = null;
            }
        }

        internal async Task PrepareForExecution()
        {
            await Context.PrepareForExecution();
        }

        internal async Task PrepareForEdition()
        {
            await Context.PrepareForEdition();
        }

        public string getSelectors()
        {
            return Context.Project.Kinds
                .Select(kind => NamedPair.Create<string>(kind.Name, kind.Json))
                .ToJSON();
        }

        public string createContext(IJavascriptCallback releaseJavascriptObjects, IJavascriptCallback createJavaScriptPromise, IJavascriptCallback resolveLambdaPromise,
            bool prepareForExecution)
        {
            DestroyContext();
            StackMonadExtensions.AllowAsyncActions = true;
            CancelTokenSource = new System.Threading.CancellationTokenSource();
            this.Context = GetContext();
            if (prepareForExecution)
            {
                Context.PrepareForExecution().Wait();
                PreparedForExecution = true;
            }
            // The three callbacks forward releases, foreign calls and local promise results to
            // JavaScript; releases are fired without awaiting.
            Serializer = new Serializer(Context, CancelTokenSource.Token, ids => releaseJavascriptObjects.ExecuteAsync(ids).Forget(), async (context, id, args, promiseId) =>
            {
                await createJavaScriptPromise.ExecuteAsync(context, id, args, promiseId);
            }, async (promiseId, status, result) =>
            {
                await resolveLambdaPromise.ExecuteAsync(promiseId, status, result);
            });
            HeliumLambdaToUniversalConverter.Serializer = Serializer;
            return Serializer.SerializedContext;
        }

        public void releaseLocalObjects(object[] ids)
        {
            // A null list counts as empty, and each id is converted to long whatever numeric type
            // it arrives as.
            Serializer.ReleaseLocalObjects((ids ?? new object[0]).Select(Convert.ToInt64).ToArray());
        }

        public void createLocalPromise(string context, long id, object[] args, long promiseId)
        {
            Serializer.CreateLocalPromise(context, id, args.Cast<string>().ToArray(), promiseId);
        }

        public void resolveForeignPromise(long promiseId, bool status, string result)
        {
            Serializer.ResolveForeignPromise(promiseId, status, result);
        }

        public void gc()
        {
            // Runs two collect-and-finalize rounds on a pool thread so the caller returns at once;
            // the second round reclaims objects freed by finalizers of the first.
            Task.Run(async () =>
            {
                await Task.Delay(1);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                await Task.Delay(1);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            });
        }
    }
}
