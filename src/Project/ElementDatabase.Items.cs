using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core;
using Utilities;

namespace CefSharpScraper.Project
{
	public partial class ElementDatabase<TElement, TItem>
	{
		/// <summary>
		/// The items in the order of their elements on the page.
		/// </summary>
		public IEnumerator<TItem> GetEnumerator() => ItemsInPageOrder().GetEnumerator();

		private List<TItem> ItemsInPageOrder()
		{
			var byElement = Items.ToDictionary(pair => pair.Value, pair => pair.Key);
			return Page.Where(byElement.ContainsKey).Select(element => byElement[element]).ToList();
		}

		public IImmutableCollection<TItem> ToImmutable() => ItemsInPageOrder().AsCollection();

		/// <summary>
		/// Tells the page's changes as changes of the items the elements were made for.
		/// </summary>
		private void Page_SetChanged(object sender, ISetChangedEventArgs e)
		{
			var byElement = Items.ToDictionary(pair => pair.Value, pair => pair.Key);
			TItem ItemOf(object element) => element is TElement el && byElement.TryGetValue(el, out var item) ? item : null;
			var changes = e.Changes.Select(c => (ISetChangeInfo<TItem>)new SetChangeInfo<TItem>(c.Mode, ItemOf(c.OldItem), ItemOf(c.NewItem))).ToList();
			OnSetChanged(new SetChangedEventArgs<TItem>(changes));
		}

		/// <summary>
		/// Removes the items in one transaction.
		/// </summary>
		public void RemoveRange(IEnumerable<TItem> items)
		{
			var pairs = items.Select(item => Items.TryGetRight(item, out var element) ? (item, element) : (item, null)).Where(p => p.element != null).ToList();
			Page.PerformTransaction(() => Page.RemoveElements(pairs.Select(p => p.element)),
				TransactionHandlers.OnCommit(() =>
				{
					foreach (var pair in pairs) Items = Items.RemoveByLeft(pair.item);
				}));
		}

		/// <summary>
		/// The items whose element no assignment's code refers to by name.
		/// </summary>
		public IReadOnlyList<TItem> FindUnusedItems(IEnumerable<IAssignmentElement> assignments)
		{
			var used = new HashSet<string>(assignments.SelectMany(a => Names(a)));
			return Items.Where(pair => !used.Contains(pair.Value.Name)).Select(pair => pair.Key).ToList();
		}

		private static IEnumerable<string> Names(ICodedElement element) =>
			(element is IVariableTerm variable ? new[] { variable.Name } : new string[0]).Concat(element.Children.SelectMany(Names));
	}
}
