namespace CefSharpScraper.Forms.Persistence {
	/// <summary>
	/// An entry of the history of the main window's project: the project was created, loaded or
	/// unloaded, it was modified (by its own transaction command), or an annotation was sent.
	/// </summary>
	public class MetaProjectCommand : ICommand<MetaProjectCommand> {
		private static readonly ICommandType<TransactionCommand<SerializedProjectSetItem>> ProjectType = TransactionCommand<SerializedProjectSetItem>.Type;

		public ProjectCommandType MetaType { get; }
		/// <summary>
		/// The project's command; only a modification has one.
		/// </summary>
		public TransactionCommand<SerializedProjectSetItem> ProjectCommand { get; }
		public string Notes { get; }
		ICommandType<MetaProjectCommand> ICommand<MetaProjectCommand>.Type => Type;

		public MetaProjectCommand(ProjectCommandType metaType, TransactionCommand<SerializedProjectSetItem> projectCommand = null, string notes = null) {
			MetaType = metaType;
			ProjectCommand = projectCommand;
			Notes = notes;
		}

		public static ICommandType<MetaProjectCommand> Type { get; } = CommandType.Create<MetaProjectCommand>(
			c => new MetaProjectCommand(c.MetaType, c.ProjectCommand == null ? null : ProjectType.ReverseCommand(c.ProjectCommand), c.Notes),
			c => new SerializedMetaProjectCommand { MetaType = c.MetaType, ProjectCommand = c.ProjectCommand == null ? null : ProjectType.SerializeCommand(c.ProjectCommand), Notes = c.Notes },
			o => {
				var s = (SerializedMetaProjectCommand)o;
				return new MetaProjectCommand(s.MetaType, s.ProjectCommand == null ? null : ProjectType.DeserializeCommand(s.ProjectCommand), s.Notes);
			});
	}
}
