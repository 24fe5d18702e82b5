/*
 * Fills an element database with text gatherers, turning each one into a compiled assignment
 * through the internal term generator and placing it under the internal term source.
 */
using System.Collections.Generic;
using CefSharpScraper.TextManipulation;
using TreeLanguage.Core;
using Utilities;

namespace CefSharpScraper.Project
{
	public class TextGathererDatabase : ElementDatabase<CompiledAssignmentElement, TextGatherer>
	{
		/// <summary>
		/// Text manipulator are exported with module name '@Text.'
		/// </summary>
		public const string MODULE_NAME = "Text";

		public TextGathererDatabase(EnvironmentManager envManager,
			IEnumerable<TextGatherer> items)
			: base(InternalTermSource.Instance, envManager, CreateElement, items)
		{
		}

		/// <summary>
		/// The cast throws if ProduceAssignment returns some other element type.
		/// </summary>
		private static CompiledAssignmentElement CreateElement(TextGatherer textGatherer)
			=> (CompiledAssignmentElement)textGatherer.ProduceAssignment(InternalTermSource.Generator);
	}
}
