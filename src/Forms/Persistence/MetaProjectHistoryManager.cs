using System;
using CefSharpScraper.Project;
using Newtonsoft.Json;

namespace CefSharpScraper.Forms.Persistence {
	/// <summary>
	/// Keeps the history of the main window's project: its creation, loading and unloading, which
	/// are not undoable and so start a new history, its modifications as a
	/// <see cref="ProjectCommandable"/> records them, and annotations. Undo and redo act on the
	/// project open at the time.
	/// </summary>
	public class MetaProjectHistoryManager : HistoryManager<MetaProjectCommand> {
		/// <summary>
		/// The serialized commands hold their parts as objects, so the JSON names their types.
		/// </summary>
		private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

		private new readonly MetaProjectCommandable Commandable;

		public MetaProjectHistoryManager(ScraperForm mainForm) : this(new MetaProjectCommandable(mainForm)) { }

		private MetaProjectHistoryManager(MetaProjectCommandable commandable) : base(commandable) {
			Commandable = commandable;
		}

		public void SendAnnotation(string text, EntryAttributes attributes) =>
			Commandable.Perform(attributes, new MetaProjectCommand(ProjectCommandType.Annotation, notes: text));

		public override void Dispose() {
			base.Dispose();
			Commandable.Dispose();
		}

		public static string SerializeHistory(History<MetaProjectCommand> history) =>
			JsonConvert.SerializeObject(history.Type.SerializeCommand(history), Formatting.Indented, JsonSettings);

		/// <summary>
		/// With reverse set, the history is given reversed (see <see cref="HistoryType{T}.ReverseCommand"/>).
		/// </summary>
		public static History<MetaProjectCommand> DeserializeHistory(string json, bool reverse) {
			var type = new HistoryType<MetaProjectCommand>(MetaProjectCommand.Type);
			var history = type.DeserializeCommand(JsonConvert.DeserializeObject<SerializedHistory>(json, JsonSettings));
			return reverse ? type.ReverseCommand(history) : history;
		}

		/// <summary>
		/// Follows the main window's project and tells what happens to it as meta project commands.
		/// </summary>
		private class MetaProjectCommandable : ICommandable<MetaProjectCommand>, IDisposable {
			private readonly ScraperForm MainForm;
			private ScraperProject Project;
			private ProjectCommandable ProjectCommandable;

			public ICommandType<MetaProjectCommand> CommandType => MetaProjectCommand.Type;
			public event CommandPerformedEventHandler<MetaProjectCommand> CommandPerformed;

			public MetaProjectCommandable(ScraperForm mainForm) {
				MainForm = mainForm;
				Follow(mainForm.Project);
				MainForm.ProjectChanged += MainForm_ProjectChanged;
			}

			private void MainForm_ProjectChanged(object sender, EventArgs e) {
				if (MainForm.Project == Project) return;
				if (Project != null) Perform(EntryAttributes.None, new MetaProjectCommand(ProjectCommandType.ProjectUnloaded));
				Follow(MainForm.Project);
				if (Project != null) Perform(EntryAttributes.None, new MetaProjectCommand(Project.IsNew ? ProjectCommandType.ProjectCreated : ProjectCommandType.ProjectLoaded));
			}

			private void Follow(ScraperProject project) {
				ProjectCommandable?.Dispose();
				Project = project;
				ProjectCommandable = project == null ? null : new ProjectCommandable(project);
				if (ProjectCommandable != null)
					ProjectCommandable.CommandPerformed += (s, e) => Perform(e.Attributes, new MetaProjectCommand(ProjectCommandType.ProjectModified, e.Command));
			}

			public void Perform(EntryAttributes attributes, MetaProjectCommand command) =>
				CommandPerformed?.Invoke(this, new CommandPerformedEventArgs<MetaProjectCommand>(attributes, command));

			/// <summary>
			/// Only a modification changes the project; the other commands have nothing to run.
			/// </summary>
			public void RunCommand(MetaProjectCommand command) {
				if (command.MetaType == ProjectCommandType.ProjectModified)
					ProjectCommandable.RunCommand(command.ProjectCommand);
			}

			public void Dispose() {
				MainForm.ProjectChanged -= MainForm_ProjectChanged;
				Follow(null);
			}
		}
	}
}
