using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.ComponentModel;

using CefSharpScraper.Forms.Interfaces;

using TreeLanguage.Core;

using Utilities;
using Utilities.SQL;

namespace CefSharpScraper.Forms.Wizard
{
    public static class Utilities
    {
        /// <summary>
        /// Points the combo column at the list and re-assigns it after deletes and resets so the
        /// drop-down items follow the list. Dispose the returned object to stop listening;
        /// otherwise the handler keeps the column alive as long as the list.
        /// </summary>
        public static IDisposable BindToFuckingDataShitViewComboBox(
            Control syncControl, DataGridViewComboBoxColumn combo, IBindingList list
        )
        {
            combo.DataSource = list;
            ListChangedEventHandler OnListChanged = (s, e) =>
            {
                // It seems for DeleteItem and Reset events, the DataSource
                //  property needs a moment to update
                if (e.ListChangedType == ListChangedType.ItemDeleted ||
                    e.ListChangedType == ListChangedType.Reset)
                {
                    // The re-assignment runs after a one millisecond delay on a pool thread, then
                    // marshals back through Invoke. syncControl must have a handle when this
                    // fires, or Invoke throws.
                    Task.Run(async () =>
                    {
                        await Task.Delay(1);
                        // Assigning the same list again makes the column re-read its items.
                        syncControl.Invoke((Action) (() => combo.DataSource = list));
                    });
                }
            };
            list.ListChanged += OnListChanged;

            // Removing the handler is the only cleanup. The column's DataSource stays set to the
            // list.
            return ExplicitDisposable.Create(() => list.ListChanged -= OnListChanged);
        }
    }

    /// <summary>General extensions for Parsetree element pattern matches.
    /// </summary>
    public static class MatchesExtensions
    {
        /// <summary>Reads a do-block expression, typically a lambda function
        /// expression.
        /// </summary>
        public static ILambdaTerm ReadDoBlock(this ICodedElement match)
        {
            // Only the first item of the do-block is read. Any later items are ignored.
            if (match is IDoBlockTerm term &&
                term.FirstItem is ITermDoBlockItem first_item)
            {
                return first_item.Term;
            }

            // Every reader throws ArgumentException instead of returning null when the element has
            // a different shape, so callers can chain reads on a pattern match.
            throw new ArgumentException($"Element is not a term do-block.");
        }

        /// <summary>Reads an array expression.
        /// </summary>
        public static ICountable<ILambdaTerm> ReadArray(this ICodedElement match)
        {
            if (match is IArrayTerm array)
            {
                return array.Items;
            }

            throw new ArgumentException("Element is not an array.");
        }

        /// <summary>Reads a literal expression.
        /// </summary>
        public static T ReadLiteral<T>(this ICodedElement match)
        {
            // T must match the literal's declared value type exactly. A literal of another type
            // throws instead of being converted.
            if (match is ILiteralTerm<T> literal)
            {
                return literal.Value;
            }

            throw new ArgumentException("Element is not a literal term.");
        }

        /// <summary>Reads the name from a variable expression that references 
        /// another module.
        /// </summary>
        public static string ReadModuleMember(this ICodedElement match)
        {
            if (match is IVariableTerm variable)
            {
                // Returns only the sub-name part of the full name, not the module qualifier.
                return variable.FullName.Value.SubName;
            }

            throw new ArgumentException("Element is not a variable.");
        }

        /// <summary>Reads the name from a variable expression.
        /// </summary>
        public static string ReadVariable(this ICodedElement match)
        {
            if (match is IVariableTerm variable)
            {
                return variable.Name;
            }

            throw new ArgumentException("Element is not a variable.");
        }

        /// <summary>Reads the name from a parameter element.
        /// </summary>
        public static string ReadParameter(this ICodedElement match)
        {
            if (match is ParameterElement parameter)
            {
                return parameter.Name.Value;
            }

            throw new ArgumentException("Element is not a parameter.");
        }
    }    
}
