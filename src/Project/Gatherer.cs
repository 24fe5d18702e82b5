/*
 * Holds one named piece of JavaScript gathering code, with visibility and lock flags that are
 * fixed at construction.
 */
using System;
using Utilities;

namespace CefSharpScraper.Project
{
    public class Gatherer : IJavaScriptItem, IComparable, INamed
    {
        public string Name { get; }
        public string Code { get; }
        public bool Visible { get; }
        public bool Locked { get; }

        public Gatherer(string name, string code, bool visible, bool locked)
        {
            Name = name;
            Code = code;
            Visible = visible;
            Locked = locked;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Orders by Name with culture-sensitive comparison. Any object that is not a Gatherer,
        /// null included, compares as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as Gatherer;
            return other != null ? Name.CompareTo(other.Name) : 0;
        }
    }
}
