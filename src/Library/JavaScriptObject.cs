/*
 * Represents a value living on the JavaScript side as a callable lambda-language function known
 * only by a numeric id. Calls go through Serializer.CallForeignMethod with that id. When the
 * garbage collector finalizes the wrapper, the release callback receives the id so the foreign
 * object can be freed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TreeLanguage.Core;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Library
{
    /*****************************************************************************************************************/
    /***                                                    Library actions                                            ***/
    /*****************************************************************************************************************/

    public class JavaScriptObject : ILambdaFunction
    {
        private readonly Serializer Serializer;
        private readonly Action<long> Release;

        public readonly long Id;

        public JavaScriptObject(Serializer serializer, long id, Action<long> release)
        {
            Serializer = serializer;
            Id = id;
            Release = release;
        }

        public Task<ILambdaValue> Invoke(ILibraryContext context, params ILambdaValue[] arguments)
        {
            return Serializer.CallForeignMethod(context, Id, arguments);
        }

        public IStackAction<ILiteralValue<string>> Stringify(StringifyOptions options)
        {
            // Shows only the id, so id 7 gives "JavaScriptValue [7]", and no call to the
            // JavaScript side is made.
            return StackMonad.Complete<ILiteralValue<string>>(StringValue.Create(string.Format("JavaScriptValue [{0}]", Id)));
        }

        public IStackAction<ILambdaValue> ApplyTo(ICountable<IStackAction<ILambdaValue>> arguments)
        {
            // Evaluates every argument action in order through Sequence, then awaits Invoke with
            // the collected values. The library context comes from the thread context's
            // UserContext by a cast, so it must implement ILibraryContext.
            return StackMonad.Replace<ILambdaValue>((ct, tc) => StackMonad.AsyncSelect(StackMonad.Sequence(Utilities.LinkedList.AsLinkedList(arguments, 0)), (args) => Invoke(((ILibraryContext)tc.UserContext), args.ToArray()), null), null);
        }

        /// <summary>
        /// Runs on the finalizer thread at an unpredictable time after the last reference is
        /// dropped, so Release is called there and not on the thread that created the object.
        /// </summary>
        ~JavaScriptObject()
        {
            Release(Id);
        }
    }
}
