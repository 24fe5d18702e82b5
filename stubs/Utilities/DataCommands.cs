// Stand-in for the maker's Utilities library (not available): helpers for database commands.
using System.Collections.Generic;
using System.Data.Common;

namespace Utilities
{
    public static class DataCommands
    {
        /// <summary>Adds a parameter; a name without a prefix gets "@".</summary>
        public static DbParameter AddParameter(this DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name.Length > 0 && "@:$?".IndexOf(name[0]) >= 0 ? name : "@" + name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
            return parameter;
        }

        /// <summary>Adds the values as @0, @1, ... in order.</summary>
        public static void AddIndexedParameters(this DbCommand command, IEnumerable<object> values)
        {
            var i = 0;
            foreach (var value in values) command.AddParameter((i++).ToString(), value);
        }
    }
}
