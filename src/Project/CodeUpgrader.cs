using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;
using HeliumExtensionsCore;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using LambdaGUI.Lambda;
using LambdaGUI.LambdaTokens.Parsing;

namespace CefSharpScraper.Project
{
	/// <summary>
	/// Updates code within a project file.
	/// </summary>
	public static class CodeUpgrader
	{
		/// <summary>
		/// Replacers indexed by the version they upgrade from.
		/// </summary>
		private static readonly CodeReplacer[] CodeReplacers;

		/// <summary>
		/// Creates a replacer that renames global variables according to <paramref name="replacements"/>.
		/// </summary>
		private static CodeReplacer MakeCodeReplacer(IReadOnlyDictionary<string, string> replacements)
			=> new CodeReplacer(element =>
			{
				// Only global variables found in the table are replaced; local variables with the
				// same name, and all other elements, are left untouched.
				if (!(element is IVariableTerm variable) || !variable.IsGlobal
					|| !replacements.TryGetValue(variable.Name, out var newName))
				{
					// Nothing tells the caller to keep the element and keep walking into it.
					return Maybe.Nothing<ICodedElement>();
				}
				return Maybe.Just(
					TermGenerator.CreateVariable(UserTermSource.Generator.Term, newName));
			});

		static CodeUpgrader()
		{
			// The array has one slot per version below the current one, so a replacer at index v
			// upgrades code from version v to v + 1; slots left null (such as 20) mean that step
			// renames nothing.
			CodeReplacers = new CodeReplacer[ApiVersion.Number];
			CodeReplacers[3] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "Core.Multiply", "@Core.Multiply" },
				{ "Core.And", "@Core.And" },
				{ "Core.Or", "@Core.Or" },
				{ "Core.Subtract", "@Core.Subtract" },
				{ "Core.Divide", "@Core.Divide" },
				{ "Core.Modulus", "@Core.Modulus" },
				{ "Core.LessThan", "@Core.LessThan" },
				{ "Core.LessThanOrEqualTo", "@Core.LessThanOrEqualTo" },
				{ "Core.GreaterThan", "@Core.GreaterThan" },
				{ "Core.GreaterThanOrEqualTo", "@Core.GreaterThanOrEqualTo" },
				{ "Core.Equal", "@Core.Equal" },
				{ "Core.NotEqual", "@Core.NotEqual" },
				{ "Core.Not", "@Core.Not" },
				{ "List.Sum", "@List.Sum" },
				{ "Sequence.IfAny", "@Sequence.IfAny" },
				{ "Sequence.IfEmpty", "@Sequence.IfEmpty" }
			});
			CodeReplacers[4] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "Sequence.FirstOrVoid", "@Sequence.FirstOrVoid" }
			});
			// Within one step every variable is looked up once in the table, so "@ValueTree.Read"
			// becomes "@ValueTree.FullRead" while "ValueTree.Read" takes over the freed
			// "@ValueTree.Read" name without being renamed twice.
			CodeReplacers[5] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "@ValueTree.Read", "@ValueTree.FullRead" },
				{ "@ValueTree.Make", "@ValueTree.FullMake" },
				{ "ValueTree.Read", "@ValueTree.Read" },
				{ "ValueTree.Make", "@ValueTree.Make" },
				{ "ValueTree.Value", "@ValueTree.Value" },
				{ "ValueTree.Children", "@ValueTree.Children" }
			});
			CodeReplacers[6] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "Action.ExportData", "@Action.ExportData" },
				{ "Action.ExportQuery", "@Action.ExportQuery" },
				{ "Action.ExportTable", "@Action.ExportTable" }
			});
			CodeReplacers[7] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "Sequence.Segment", "@Sequence.Segment" },
				{ "@Sequence.Skip", "@Sequence.OldSkip" },
				{ "@Sequence.Take", "@Sequence.OldTake" }
			});
			// This step drops the "@" prefix, undoing the form that older names carried.
			CodeReplacers[8] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "@Sequence.Try", "Sequence.Try" },
				{ "@Sequence.Throw", "Sequence.Throw" }
			});
			CodeReplacers[9] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "@Text.Add", "@String.Add" },
				{ "@Text.Compare", "@String.Compare" },
				{ "@Text.Concat", "@String.Concat" },
				{ "@Text.Indent", "@String.Indent" },
				{ "@Text.IndentDown", "@String.IndentDown" },
				{ "@Text.Join", "@String.Join" },
				{ "Text.Format", "String.Format" },
				{ "Text.Length", "String.Length" },
				{ "Text.Match", "String.Match" },
				{ "Text.NewLine", "String.NewLine" },
				{ "Text.Read", "String.Read" },
				{ "Text.Replace", "String.Replace" },
				{ "Text.Split", "String.Split" },
				{ "Text.StartsWith", "String.StartsWith" },
				{ "Text.Trim", "String.Trim" }
			});
			CodeReplacers[10] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "Sequence.Values", "@Sequence.ValueList" }
			});
			CodeReplacers[11] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "Browser.InputValue", "@Browser.OldInputValue" }
			});
			CodeReplacers[12] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "@Sequence.ValueList", "Sequence.ValueList" },
				{ "Sequence.EagerValues", "@Sequence.EagerValues" }
			});
			CodeReplacers[13] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "Sequence.StateDown", "State.Down" },
				{ "Sequence.StateUp", "State.Up" },
				{ "@Sequence.State", "@State.State" },
				{ "@Sequence.MetaState", "@State.MetaState" },
				{ "@Sequence.IsReset", "@State.IsReset" },
				{ "Browser.RememberURL", "State.RememberURL" }
			});
			CodeReplacers[14] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "Browser.ScrollLoop", "Browser.OldScrollLoop" }
			});
			CodeReplacers[15] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "Browser.OldScrollLoop", "@Browser.OldScrollLoop" }
			});
			// The same rename as step 4 repeats here, for code saved at version 16 or later that
			// still uses the plain name.
			CodeReplacers[16] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "Sequence.FirstOrVoid", "@Sequence.FirstOrVoid" }
			});
			CodeReplacers[17] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "Sequence.Chain", "@Sequence.Chain" }
			});
			CodeReplacers[18] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "State.Validate", "@State.ValidateBySelectorName" }
			});
			CodeReplacers[19] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "@Action.Unit", "Action.Return" }
			});
			CodeReplacers[21] = MakeCodeReplacer(new Dictionary<string, string>
			{
				{ "Browser.EnterText", "@Browser.EnterText" },
				{ "Browser.SubmitText", "@Browser.SubmitText" },
				{ "Browser.FillFormAndSubmit", "@Browser.FillFormAndSubmit" }
			});
		}

		/// <summary>
		/// Upgrades the specified <paramref name="currentVersion"/> to the current
		/// <see cref="ApiVersion.Number"/>.
		/// </summary>
		/// <params name="customUpdate">
		/// This function is called for every custom upgrade with the current version and the next version.
		/// </params>
		/// <returns>
		/// The current <see cref="ApiVersion.Number"/>.
		/// </returns>
		/// <exception cref="ProductOutOfDateException">
		/// Thrown when <paramref name="currentVersion"/> is larger than the current <see cref="ApiVersion.Number"/>.
		/// </exception>
		public static int Upgrade(int currentVersion, Action<CodeReplacer> updateCode, Action<int, int> customUpdate)
		{
			if (currentVersion < ApiVersion.Number)
			{
				// Steps are applied one version at a time in ascending order, so renames chain;
				// for example code at version 14 has "Browser.ScrollLoop" become
				// "Browser.OldScrollLoop" at step 14 and then "@Browser.OldScrollLoop" at step 15.
				for (int v = currentVersion; v < ApiVersion.Number; ++v)
				{
					// The custom step runs before the renames of the same version, so callers see
					// code still in its version v form.
					customUpdate(v, v + 1);

					CodeReplacer replacer = CodeReplacers[v];
					if (replacer != null) updateCode(replacer);
				}
			}
			else if (currentVersion > ApiVersion.Number)
			{
				// Code saved by a newer version cannot be downgraded.
				throw new ProductOutOfDateException("Product is out of date.");
			}
			// The returned number is the version the code is now at, even when no step ran.
			return ApiVersion.Number;
		}
		public static int Upgrade(int currentVersion, Action<CodeReplacer> updateCode)
			=> Upgrade(currentVersion, updateCode, Actions.Empty<int, int>());
		/// <summary>
		/// Updates the <paramref name="elements"/> so that they will run correctly on the current language version.
		/// </summary>
		public static IReadOnlyList<ICodedElement> Upgrade(int currentVersion, ICodedElementGenerator generator, IReadOnlyList<ICodedElement> elements)
		{
			// Each step replaces the list with a new list, so the captured variable holds the
			// result of every step applied so far.
			Upgrade(currentVersion, replace => elements = elements
				.Select(e => CodedElementGenerator.Replace(generator, e, replace.Invoke))
				.ToList());
			return elements;
		}
		public static ICodedElement Upgrade(int currentVersion, ICodedElementGenerator generator, ICodedElement element)
			=> Upgrade(currentVersion, generator, new ICodedElement[] { element })[0];
		/// <summary>
		/// Compiles assignment elements and updates them with a guarantee that they will run correctly on the
		/// current language version.
		/// </summary>
		public static IReadOnlyList<IAssignmentElement> CompileAssignments(ICodedElementGenerator generator, int codeVersion, string code)
		{
			var assignments = IndentLambdaCompiler.CompileAssignments(generator, code);
			// The upgraded elements are cast back to assignments, which assumes renaming only
			// swaps variables and keeps the assignment itself.
			return Upgrade(codeVersion, generator, assignments.AsReadOnlyList())
				.AsCountable().Cast<IAssignmentElement>().AsReadOnlyList();
		}
		/// <summary>
		/// Compiles a coded element and updates it with a guarantee that it will run correctly on the
		/// current language version.
		/// </summary>
		public static T CompileSingle<T>(ICodedElementGenerator generator, int codeVersion, string code,
			Func<ICodedElementGenerator, string, T> compile)
			where T : ICodedElement
		{
			T result = compile(generator, code);
			// The cast back to T holds only if the upgrade returns an element of the same kind as
			// the compiled one.
			return (T)Upgrade(codeVersion, generator, result);
		}
		/// <summary>
		/// Compiles a term and updates it with a guarantee that it will run correctly on the
		/// current language version.
		/// </summary>
		public static ILambdaTerm CompileTerm(ICodedElementGenerator generator, int codeVersion, string code)
			=> CompileSingle(generator, codeVersion, code, IndentLambdaCompiler.CompileTerm);
		/// <summary>
		/// Compiles a do term and updates it with a guarantee that it will run correctly on the
		/// current language version.
		/// </summary>
		public static IDoBlockTerm CompileDoBlockTerm(ICodedElementGenerator generator, int codeVersion, string code)
			=> CompileSingle(generator, codeVersion, code, IndentLambdaCompiler.CompileDoBlockTerm);
		/// <summary>
		/// Compiles a do block item and updates it with a guarantee that it will run correctly on the
		/// current language version.
		/// </summary>
		public static IDoBlockItem CompileDoBlockItem(ICodedElementGenerator generator, int codeVersion, string code)
			=> CompileSingle(generator, codeVersion, code, IndentLambdaCompiler.CompileDoBlockItem);
		/// <summary>
		/// Compiles a struct member and updates it with a guarantee that it will run correctly on the
		/// current language version.
		/// </summary>
		public static IStructMember CompileStructMember(ICodedElementGenerator generator, int codeVersion, string code)
			=> CompileSingle(generator, codeVersion, code, IndentLambdaCompiler.CompileStructMember);
	}
}
