using System.Collections.Immutable;
using CefSharpScraper.Forms.Persistence;
using Newtonsoft.Json;

namespace CefSharpScraper.Forms.Tutorials {
	/// <summary>
	/// Snapshot of tutorial progress produced by the state watcher.
	/// </summary>
	public class TutorialState {
		public TutorialMetaState MetaState { get; }
		/// <summary>
		/// The number of commands into the reference command beyond which the user made an incorrect history change.
		/// If the reference command is empty, it equals 0.
		/// </summary>
		public int Step { get; }
		/// <summary>
		/// True when a flagged restore point lies before Step.
		/// </summary>
		public bool HasRestorePoint { get; }

		public TutorialState(TutorialMetaState metaState, int step, bool hasRestorePoint) {
			MetaState = metaState;
			Step = step;
			HasRestorePoint = hasRestorePoint;
		}
	}
}
