/*
 * Holds an observable set of gatherers and sends every edit through AddChange as a SetChangeInfo.
 * Names must be unique when adding and must match when replacing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace CefSharpScraper.Project
{
    public class KindGatherers : ObservableSetBase<Gatherer>, IEditableSet<Gatherer>
    {
        public KindGatherers(IEnumerable<Gatherer> gatherers) : base(gatherers)
        {
            
        }

        public void Add(Gatherer item)
        {
            // A duplicate name throws before any change is recorded. The match is exact and
            // case-sensitive.
            if (this.Any(kg => kg.Name == item.Name))
                throw new ArgumentException("A filter with this name already exists.");

            AddChange(SetChangeInfo.Add(item));
        }

        public void Remove(Gatherer item)
        {
            AddChange(SetChangeInfo.Remove(item));
        }

        public void Replace(Gatherer oldItem, Gatherer newItem)
        {
            // Replace can only swap a gatherer for one with the same name, which keeps names
            // unique.
            if (oldItem.Name != newItem.Name)
                throw new ArgumentException("Both items must have the same name.");

            AddChange(SetChangeInfo.Replace(oldItem, newItem));
        }

        public void Clear()
        {
            // Removes every current item through the base class's RemoveRange.
            RemoveRange(this);
        }

        /// <summary>
        /// Returns the trimmed name or an error. For example, "  Price " yields "Price". Null,
        /// empty and whitespace-only names fail, as do names that start with "_" after trimming.
        /// </summary>
        public static IErrorMonad<string> ValidateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return ErrorMonad.Error<string>(new Exception("Name cannot be empty."));

            var fixedName = name.Trim();
            if (fixedName.StartsWith("_"))
                return ErrorMonad.Error<string>(new Exception("Name cannot start with an underscore."));

            return ErrorMonad.Unit(fixedName);
        }
    }
}
