using System;
using System.Collections.Immutable;
using Utilities;

namespace CefSharpScraper.Forms.Persistence {
	/// <summary>
	/// Represents an object that tracks the changes to an <see cref="ICommandable{T}"/> history and can <see cref="Restart"/> the tracking at any time.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class HistoryTracker<T> : IDisposable {
		private readonly HistoryType<T> HistoryType;
		private History<T> _History;
		public History<T> History { get => _History; set => SetHistory(value); }
		public event EventHandler HistoryChanged;
		/// <summary>
		/// While any request is open, performed commands are not recorded; Do uses this so undo and
		/// redo do not append their own commands.
		/// </summary>
		protected readonly RequestPile StopTracking = new RequestPile();
		protected readonly ICommandable<T> Commandable;
		private bool Disposed = false;

		protected HistoryTracker(ICommandable<T> commandable) {
			Commandable = commandable;
			Commandable.CommandPerformed += Commandable_CommandPerformed;
			this.HistoryType = new HistoryType<T>(commandable.CommandType);
			this.History = CreateHistory();
		}

		protected void SetHistory(History<T> value) {
			// Reference comparison: HistoryChanged fires for every new History instance, even if
			// its contents match.
			if (_History != value) {
				_History = value;
				HistoryChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		void Commandable_CommandPerformed(object sender, CommandPerformedEventArgs<T> args) {
			if (StopTracking.IsEmpty)
				if (args.Undoable) this.History = this.History.AddCommand(args.HistoryEntry);
				else this.History = this.History.Reset(args.HistoryEntry);
		}

		/// <summary>
		/// Renounces the current history and creates a new history stream.
		/// </summary>
		public History<T> CreateHistory(ImmutableList<HistoryEntry<T>> commands, int presentIndex = 0) => new History<T>(this.HistoryType, presentIndex, commands);

		public History<T> CreateHistory() => new History<T>(this.HistoryType, 0, ImmutableList.Create<HistoryEntry<T>>());

		public void Restart() {
			this.History = CreateHistory();
		}

		public virtual void Dispose() {
			if (!Disposed) {
				Disposed = true;
				Commandable.CommandPerformed -= Commandable_CommandPerformed;
			}
		}
	}

	/// <summary>
	/// Represents an object that keeps track of the history for an <see cref="ICommandable{T}"/> and stores it in memory,
	/// with full support for non-destructive undos and redos.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class HistoryManager<T> : HistoryTracker<T> where T : ICommand<T> {
		/// <summary>
		/// Redo and undo refuse non-undoable entries, so Reset entries act as a barrier.
		/// </summary>
		public virtual bool CanRedo => History.HasNext && History.NextEntry.Undoable;
		public virtual bool CanUndo => History.HasPrevious && History.PreviousEntry.Undoable;

		protected HistoryManager(ICommandable<T> commandable) : base(commandable) { }

		public void Do(T command) {
			using (StopTracking.CreateRequest())
				Commandable.RunCommand(command);
		}

		public bool Redo() {
			if (CanRedo) {
				Do(History.NextEntry.Command);
				// History is advanced after the command runs, so a throwing command leaves the
				// position unchanged.
				History = History.Next();
				return true;
			}
			return false;
		}

		public bool Undo(bool clearNext = false) {
			if (CanUndo) {
				Do(History.PreviousEntry.Command.Reverse());
				History = History.Previous(clearNext);
				return true;
			}
			return false;
		}
	}
}
