using System.Collections.Generic;
using System.Linq;
using System.Text;
using Utilities;

namespace CefSharpScraper.TextManipulation
{
	public static class TextGathererExtensions
	{
		/// <summary>
		/// Produces the JavaScript code needed to save the given text gatherers.
		/// </summary>
		/// <param name="gatherers">The text gatherers.</param>
		/// <param name="propertyName">The name of the JS property to save the text gatherers under.</param>
		/// <returns>A single expression representing the save.</returns>
		public static string GetCode(this IEnumerable<TextGatherer> gatherers, string propertyName)
		{
			// Hidden gatherers add an empty string, which leaves only an extra space between
			// statements.
			var insides = gatherers.Select(g => g.Visible
				? "window." + propertyName + "['" + EncodeJsString(g.Name) + "'] = '" + EncodeJsString(g.TextSource) + "';"
				: "").Join(" ");
			// The property is reset to an empty object first, so gatherers from an earlier run do
			// not remain.
			return "(function(){ window." + propertyName + " = {}; " + insides + " })();";
		}

		/// <summary>
		/// Encodes a value for use inside a single- or double-quoted JavaScript string literal.
		/// </summary>
		private static string EncodeJsString(string value)
		{
			if (value == null) return "";
			var sb = new StringBuilder(value.Length);
			foreach (char c in value)
			{
				// Backslashes and both quote marks are escaped, so the value cannot end the
				// literal whichever quote surrounds it.
				if (c == '\\' || c == '\'' || c == '"') sb.Append('\\').Append(c);
				else if (c < 0x20 || c == '\u2028' || c == '\u2029' || c == '<' || c == '>')
					sb.Append("\\u").Append(((int)c).ToString("x4"));
				else sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
