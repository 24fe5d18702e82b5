/*
 * Stores a recorded project command with its type, untyped payload and notes.
 */
using TreeLanguage.Core;

namespace CefSharpScraper.Forms.Persistence
{
	public class SerializedMetaProjectCommand
	{
		public ProjectCommandType MetaType { get; set; }
		public object ProjectCommand { get; set; }

		public string Notes { get; set; }
	}
}
