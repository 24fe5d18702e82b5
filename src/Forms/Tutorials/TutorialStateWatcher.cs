/*
 * Tracks how far the live project history matches a reference history and publishes the result as
 * State. Both histories are turned into one indented JSON string per entry. Each HistoryChanged
 * event recomputes the shared prefix length, the meta state and the restore-point flag, then
 * raises StateChanged. Restore undoes entries with redo cleared while a flagged point lies before
 * the mismatch or an undo is needed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using CefSharpScraper.Forms.Persistence;
using Newtonsoft.Json;

namespace CefSharpScraper.Forms.Tutorials {
	public class TutorialStateWatcher : IDisposable {
		private const string FORCE_RESTORE = "CefSharpScraper.Forms.Tutorials.TutorialStateWatcher.FORCE_RESTORE";

		private readonly ImmutableList<string> ExpectedHistory;
		private readonly MetaProjectHistoryManager HistoryManager;
		private bool Disposed;
		private bool[] RestorePoints;
		public TutorialState State { get; private set; }

		public event EventHandler StateChanged;

		/// <summary>
		/// Restart runs first so RestorePoints exists before DeduceState reads it. The handler is
		/// attached last, so the first State comes from the explicit UpdateState call.
		/// </summary>
		public TutorialStateWatcher(ScraperForm mainForm, History<MetaProjectCommand> expectedHistory) {
			HistoryManager = new MetaProjectHistoryManager(mainForm);
			ExpectedHistory = Utils.ToStrings(expectedHistory);
			Restart();
			UpdateState();
			HistoryManager.HistoryChanged += HistoryManager_HistoryChanged;
		}

		private void UpdateState() {
			State = Utils.DeduceState(HistoryManager.History, ExpectedHistory, RestorePoints);
			StateChanged?.Invoke(this, EventArgs.Empty);
		}

		private void HistoryManager_HistoryChanged(object sender, EventArgs e) {
			UpdateState();
		}

		/// <summary>
		/// Flags are cleared before the manager restarts, so any state refresh caused by the
		/// restart reads cleared flags.
		/// </summary>
		public void Restart() {
			RestorePoints = ExpectedHistory.Select(_ => false).ToArray();
			HistoryManager.Restart();
		}

		/// <summary>
		/// State is refreshed only by HistoryManager_HistoryChanged, so each pass sees an undo only
		/// if that undo raised the event, and a failed undo ends the loop. For example, with point
		/// 2 flagged and Step at 5, undos continue until Step is at most 2.
		/// </summary>
		public void Restore() {
			while (State.HasRestorePoint || State.MetaState == TutorialMetaState.NeedsUndo)
				if (!HistoryManager.Undo(true))
					break;
		}

		public void FlagRestorePoint(int index) {
			if (!RestorePoints[index]) {
				RestorePoints[index] = true;
				UpdateState();
			}
		}

		public void ForceRestore() {
			HistoryManager.SendAnnotation(FORCE_RESTORE, EntryAttributes.Undoable);
		}

		#region IDisposable Support

		public void Dispose() {
			if (!Disposed) {
				Disposed = true;
				HistoryManager.HistoryChanged -= HistoryManager_HistoryChanged;
				HistoryManager.Dispose();
			}
		}

		#endregion IDisposable Support

		private static class Utils {
			public static ImmutableList<string> ToStrings<T>(History<T> history) {
				return history.Entries.Select(command => JsonConvert.SerializeObject(history.Type.EntryType.SerializeCommand(command), Formatting.Indented)).ToImmutableList();
			}

			/// <summary>
			/// Returns the length of the shared prefix: ["a","b","c"] against ["a","x"] gives 1,
			/// and against ["a","b"] gives 2.
			/// </summary>
			public static int DiffIndex(ImmutableList<string> left, ImmutableList<string> right) {
				int n = Math.Min(left.Count, right.Count);
				int i;
				for (i = 0; i < n; i++)
					if (left[i] != right[i])
						break;
				return i;
			}

			/// <summary>
			/// The checks run in order, so a full match of the expected list counts as Completed
			/// even when the actual history has extra entries after it.
			/// </summary>
			public static TutorialMetaState DeduceMetaState(History<MetaProjectCommand> actualHistory, ImmutableList<string> expectedStrings, int diffIndex) {
				// Project not loaded
				if (actualHistory.Entries.Count > 0 && actualHistory.Entries[0].Command.MetaType == ProjectCommandType.ProjectUnloaded)
					return TutorialMetaState.Unknown;
				// All expected commands executed
				if (diffIndex == expectedStrings.Count)
					return TutorialMetaState.Completed;
				// Need more commands
				if (diffIndex == actualHistory.Entries.Count)
					return TutorialMetaState.Running;
				// Undo can restore to expected state
				if (actualHistory.Entries.Skip(diffIndex).All(c => c.Undoable))
					return TutorialMetaState.NeedsUndo;
				// This isn't possible
				return TutorialMetaState.NeedsRestart;
			}

			public static TutorialState DeduceState(History<MetaProjectCommand> actualHistory, ImmutableList<string> expectedStrings, IReadOnlyList<bool> restorePoints) {
				var actualStrings = ToStrings(actualHistory);
				int diffIndex = DiffIndex(expectedStrings, actualStrings);
				// A restore point lies before diffIndex when any flag before it is set.
				bool hasRestorePoint = restorePoints.Take(diffIndex).Any(flag => flag);
				return new TutorialState(DeduceMetaState(actualHistory, expectedStrings, diffIndex), diffIndex, hasRestorePoint);
			}
		}
	}
}
