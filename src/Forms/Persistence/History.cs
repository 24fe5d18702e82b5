using System.Collections.Immutable;

namespace CefSharpScraper.Forms.Persistence {
	/// <summary>
	/// Plain shape for persistence: the history's NextIndex stored as FutureIndex, plus the
	/// serialized entries.
	/// </summary>
	public class SerializedHistory {
		public int FutureIndex { get; set; }
		public object Entries { get; set; }

		public SerializedHistory() { }

		public SerializedHistory(int futureIndex, object entries) {
			this.FutureIndex = futureIndex;
			this.Entries = entries;
		}
	}

	public class HistoryType<T> : ICommandType<History<T>>, ICommandType<History<T>, History<T>> {
		public readonly ICommandType<HistoryEntry<T>> EntryType;
		public readonly ICommandType<ImmutableList<HistoryEntry<T>>> EntriesType;

		public HistoryType(ICommandType<T> commandType) {
			EntryType = HistoryEntry<T>.GenerateCommandType(commandType);
			EntriesType = CommandType.ImmutableNest(EntryType);
		}

		History<T> DeserializeCommand(SerializedHistory s) => new History<T>(this, s.FutureIndex, EntriesType.DeserializeCommand(s.Entries));
		/// <summary>
		/// The reversed history mirrors the position: with 5 entries and NextIndex 2 the new index
		/// is 3.
		/// </summary>
		public History<T> ReverseCommand(History<T> hist) => new History<T>(this, hist.Entries.Count - hist.NextIndex, EntriesType.ReverseCommand(hist.Entries));
		public object SerializeCommand(History<T> hist) => new SerializedHistory(hist.NextIndex, EntriesType.SerializeCommand(hist.Entries));
		public History<T> DeserializeCommand(object data) => DeserializeCommand((SerializedHistory)data);
	}

	/// <summary>
	/// Models the history of commands preserved for the sake of undos and redos.
	/// 
	/// INVARIANT: This model must always represent history that has actually been performed to the model in the past.
	/// This way, undoing and redoing can be carried out strictly based on what model is prescribed by the other fields.
	/// 
	/// COROLLARY: Each command is implicitly reversible.
	/// This is required because when the user undoes, there must still be a record of the undone commands so that they can be redone.
	/// This highlights a potential security concern: the user can call <see cref="Command.Reverse{T}(T)"/> to get a
	/// command that behaves exactly opposite to the one he was given.
	/// The only way to eliminate this privilege would be to keep the reverses of the commands internal to History,
	/// but this change would also prevent the user from periodically saving and re-loading histories;
	/// such is prefenced in the present usage scenario to allow for extensibility and customizability.
	/// </summary>
	/// <typeparam name="T">the type of commands tracked</typeparam>
	public class History<T> : ICommand<History<T>> {
		public HistoryType<T> Type { get; }
		ICommandType<History<T>> ICommand<History<T>>.Type { get => Type; }
		/// <summary>
		/// The index of the command to be carried out upon the next redo.
		/// </summary>
		public int NextIndex { get; }
		/// <summary>
		/// The index of the most recent undone command that was actually performed previously.
		/// </summary>
		public int PreviousIndex => NextIndex - 1;
		public HistoryEntry<T> NextEntry => Entries[NextIndex];
		public HistoryEntry<T> PreviousEntry => Entries[PreviousIndex];
		public readonly ImmutableList<HistoryEntry<T>> Entries;
		/// <summary>
		/// Entries[NextIndex] is only valid while HasNext is true; PreviousEntry needs HasPrevious.
		/// </summary>
		public bool HasNext => Entries.Count > 0 && NextIndex < Entries.Count;
		public bool HasPrevious => Entries.Count > 0 && NextIndex > 0;

		public History(HistoryType<T> type, int nextIndex, ImmutableList<HistoryEntry<T>> entries) {
			this.Type = type;
			this.NextIndex = nextIndex;
			this.Entries = entries;
		}

		public History<T> Next() => new History<T>(Type, NextIndex + 1, Entries);

		/// <summary>
		/// Shifts the front of history to the left by one entry, forcefully renouncing all future histories.
		/// <para/> May break the undoablity of further entries.
		/// </summary>
		public History<T> Previous(bool clearNext) => new History<T>(Type, NextIndex - 1, Entries.GetRange(0, clearNext ? NextIndex - 1 : Entries.Count));

		/// <summary>
		/// <para/> Model State: saves the result of the next command, if any
		/// </summary>
		public History<T> Start() => new History<T>(Type, 0, Entries);

		/// <summary>
		/// <para/> Model State: empty, unless a command was genuinely perrformed previously and not undone
		/// </summary>
		public History<T> End() => new History<T>(Type, Entries.Count, Entries);

		/// <summary>
		/// Adding a command drops every entry at or after NextIndex, so redo history is lost.
		/// </summary>
		public History<T> AddCommand(HistoryEntry<T> entry) => new History<T>(Type, NextIndex + 1, Entries.GetRange(0, NextIndex).Add(entry));
		/// <summary>
		/// A non-undoable entry starts a new history containing only itself.
		/// </summary>
		public History<T> Reset(HistoryEntry<T> entry) => new History<T>(Type, 1, ImmutableList.Create(entry));
	}
}
