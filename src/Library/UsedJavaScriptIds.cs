/*
 * Records JavaScript ids as they are used and throws if one comes twice; otherwise it returns the
 * id unchanged so the call can wrap an expression.
 */
using System;
using System.Collections.Generic;

namespace CefSharpScraper.Library
{
    public class UsedJavaScriptIds
    {
        readonly object Lock = new object();
        readonly HashSet<long> IDs = new HashSet<long>();

        public long UseId(long id)
        {
            lock (Lock)
            {
                if (!IDs.Add(id)) throw new Exception(string.Format("JavaScript ID {0} has already been used.", id));
                return id;
            }
        }
    }
}
