/*
 * Builds an element database from function items: the CreateElement factory turns each item into a
 * FunctionElement named by prefix plus item name, typed and run through the converter, and the
 * ElementDatabase base receives that factory along with the items.
 */
using System;
using System.Collections.Generic;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;

namespace CefSharpScraper.Project.Inputs
{
    public class FunctionDatabase<T> : ElementDatabase<FunctionElement<T>, T>
        where T : class, IUniversalFunctionItem
    {
        public FunctionDatabase(string prefix, IUniversalToLambdaConverter converter, 
            ITermSource source, EnvironmentManager envManager, IEnumerable<T> items) :
            base(source, envManager, CreateElement(prefix, converter), items)
        {
        }

        /// <summary>
        /// The returned lambda captures prefix and converter, so every element it builds shares
        /// them and takes only its name, type and item from the item.
        /// </summary>
        public static Func<T, FunctionElement<T>> CreateElement(string prefix, IUniversalToLambdaConverter converter)
        {
            return item => new FunctionElement<T>(prefix, item.Name, converter, item.UniversalType, item);
        }
    }
}
