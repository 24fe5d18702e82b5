/*
 * Builds an element database in which each Gatherer becomes a compiled assignment in the Gather
 * module. The base class receives the gatherers and calls CreateElement for each one.
 */
using System;
using System.Collections.Generic;
using TreeLanguage.Core;
using TreeLanguage.Parsing;

namespace CefSharpScraper.Project
{
    public class ExtractorDatabase : ElementDatabase<CompiledAssignmentElement, Gatherer>
    {
        public const string MODULE_NAME = "Gather";

        public ExtractorDatabase(
            EnvironmentManager envManager, 
            IEnumerable<Gatherer> extractors)
            : base(InternalTermSource.Instance, envManager, CreateElement, extractors)
        {
            
        }

        private static CompiledAssignmentElement CreateElement(Gatherer e)
        {
            // For a gatherer named Price, this defines Gather.Price as a lambda over e. It returns
            // a one-item sequence pairing e with Browser.Extract e "Price".
            var term = $"Gather.{e.Name} = (Sequence.Single \\&e.(@Pair.CreateEager e (@Browser.Extract e \"{e.Name}\")))";
            return LambdaCompiler.CompileAssignment(InternalTermSource.Generator, term);
        }
    }
}
