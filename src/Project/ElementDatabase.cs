/*
 * Keeps a set of items in step with the named elements built from them on an environment page.
 * Each item is turned into one element by the supplied factory, and the immutable bijection Items
 * maps each item to its element and back. Changes run inside page transactions, and the commit or
 * rollback handlers adjust Items so that the map matches whatever the page ended up holding. Count
 * and element enumeration come from the page, not from Items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using TreeLanguage.Core;
using Utilities;

namespace CefSharpScraper.Project
{
	/// <summary>
	/// A saved set of top term elements.
	/// </summary>
	public partial class ElementDatabase<TElement, TItem>
		: IObservableSet<TItem>, IEditableSet<TItem>
		where TElement : class, INamedTopElement where TItem : class
	{
		public event SetChangedEventHandler SetChanged;

		/// <summary>
		/// Immutable, so every change swaps in a new map; a rollback handler can restore state just
		/// by reassigning it.
		/// </summary>
		private IImmutableBijection<TItem, TElement> Items;

		public int Count => Page.Count;
		
		private readonly EnvironmentManager.Page<TElement> Page;
		private readonly Func<TItem, TElement> CreateElement;
		public IObservableSet<TElement> Elements => Page;

		public ElementDatabase(ITermSource source, EnvironmentManager envManager,
			Func<TItem, TElement> createElement, IEnumerable<TItem> items)
		{
			Items = ImmutableBijection.Create<TItem, TElement>();

			Page = new EnvironmentManager.Page<TElement>(source, envManager);
			Page.SetChanged += Page_SetChanged;

			CreateElement = createElement;

			// All initial elements are added in one page transaction, and Items is set only once
			// every element has been built and added.
			Page.PerformTransaction(() =>
			{
				var itemsBuilder = ImmutableDictionary.CreateBuilder<TItem, TElement>();
				foreach (var item in items)
				{
					var element = CreateElement(item);
					itemsBuilder[item] = element;
					Page.Add(element);
				}
				Items = itemsBuilder.ToImmutableBijection();
			});
		}

		private void OnSetChanged(SetChangedEventArgs<TItem> e) => SetChanged?.Invoke(this, e);

		/// <summary>
		/// Adds a new item to the set.
		/// </summary>
		/// <param name="item">The item to add.</param>
		public void Add(TItem item)
		{
			// Duplicates are ignored: an item already mapped creates no second element.
			if (Items.ContainsLeft(item)) return;

			var element = CreateElement(item);
			// The mapping is recorded before the page changes; if the page transaction rolls back,
			// the handler removes it again.
			Items = Items.SetRight(item, element);
			Page.PerformTransaction(() => Page.Add(element),
				TransactionHandlers.OnRollback(() => Items = Items.RemoveByLeft(item)));
		}

		/// <summary>
		/// Adds a set of items.
		/// </summary>
		/// <param name="items">The items to add.</param>
		/// <exception cref="InvalidOperationException">Thrown when <see cref="Page"/> is attempting a
		/// transformation.</exception>
		public void AddRange(IEnumerable<TItem> items)
		{
			if (Page.InTransaction) throw new InvalidOperationException(
				"Cannot add item while page is in a transaction.");

			// Distinct plus the ContainsLeft filter means that, for input [a, a, b] with a already
			// present, only b gets an element.
			var newPairs =
				(from item in items.Distinct()
				 where !Items.ContainsLeft(item)
				 select (element: CreateElement(item), item)).ToList();

			var originalItems = Items;
			foreach (var pair in newPairs)
			{
				Items = Items.SetRight(pair.item, pair.element);
			}

			// If the page rejects the batch, Items goes back to the snapshot taken before any pair
			// was added, then the exception is rethrown.
			try
			{
				Page.AddElements(from pair in newPairs select pair.element);
			}
			catch
			{
				Items = originalItems;
				throw;
			}
		}

		/// <summary>
		/// Carries only a name; Kind throws, so it works only where elements are compared by Name.
		/// </summary>
		private class ComparingNamedTopElement : INamedTopElement
		{
			public TopElementKind Kind => throw new NotSupportedException();

			public string Name { get; }

			public ComparingNamedTopElement(string name)
			{
				Name = name;
			}
		}

		private class NamedTopElementComparer : IEqualityComparer<INamedTopElement>
		{
			public static readonly NamedTopElementComparer Instance = new NamedTopElementComparer();

			private NamedTopElementComparer()
			{
			}

			/// <summary>
			/// Two nulls are equal; otherwise elements match on Name alone, whatever their kind.
			/// </summary>
			public bool Equals(INamedTopElement x, INamedTopElement y)
			{
				if (x == null) return y == null;
				if (y == null) return false;
				return x.Name == y.Name;
			}

			public int GetHashCode(INamedTopElement obj) => obj?.Name.GetHashCode() ?? 0;
		}

		/// <summary>
		/// Removes a copy of the item out of the set.
		/// </summary>
		/// <param name="item">The item to remove.</param>
		public void Remove(TItem item)
		{
			if (Items.TryGetRight(item, out var element))
			{
				// Unlike Add, the mapping is dropped only on commit, so a rolled-back removal
				// leaves Items unchanged.
				Page.PerformTransaction(() => Page.Remove(element),
					TransactionHandlers.OnCommit(() => Items = Items.RemoveByLeft(item)));
			}
		}

		public void Replace(TItem oldItem, TItem newItem,
			Action<(EnvironmentManager.Page<TElement> page, TElement oldElement, TElement newElement)>
				replaceOnPage)
		{
			if (!Items.TryGetRight(oldItem, out var oldElement)) throw new ArgumentException("Old item does not exist.");

			// Replacing an item with an equal one does nothing.
			if (!oldItem.Equals(newItem))
			{
				if (Items.ContainsLeft(newItem)) throw new ArgumentException("New item already exists.");

				var newElement = CreateElement(newItem);
				// Both old and new items are mapped during the transaction; commit drops the old
				// one and rollback drops the new one.
				Items = Items.Add(newItem, newElement);

				Page.PerformTransaction(() => replaceOnPage((Page, oldElement, newElement)),
					new TransactionHandlers(
						onCommit: () => Items = Items.RemoveByLeft(oldItem),
						onRollback: () => Items = Items.RemoveByLeft(newItem)));
			}
		}

		/// <summary>
		/// Replaces the old item with the new item.
		/// </summary>
		/// <param name="oldItem">The old item to replace.</param>
		/// <param name="newItem">The new item to replace with.</param>
		public void Replace(TItem oldItem, TItem newItem)
		{
			Replace(oldItem, newItem, data => data.page.Replace(data.oldElement, data.newElement));
		}

		/// <summary>
		/// Clears the list.
		/// </summary>
		/// <exception cref="InvalidOperationException">Thrown when <see cref="Page"/> is attempting a
		/// transformation.</exception>
		public void Clear()
		{
			if (Page.InTransaction) throw new InvalidOperationException("Cannot clear while page is in a transaction.");
			// Every page element is removed, not only those created here, and Items is then reset
			// to empty.
			Page.RemoveElements(Page);
			Items = ImmutableBijection.Create<TItem, TElement>();
		}
		
		/// <summary>
		/// True only if the item is mapped and its element is still on the page.
		/// </summary>
		public bool Contains(object item)
			=> item is TItem i && Items.TryGetRight(i, out var element) && Page.Contains(element);
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
