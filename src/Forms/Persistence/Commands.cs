/*
 * Turns edits to named sets into commands that can be reversed, serialized and replayed. Each
 * command type holds three functions: reverse, serialize and deserialize. The CommandType helpers
 * build larger types from smaller ones: Nest lifts an item type to a list, and Map and As adapt
 * the types a command is exposed as. PersistentSet pairs an editable set with item converters, so
 * its change events become serialized change lists that can be applied back.
 * EnvironmentCommandable collects those lists per child set into a TransactionCommand while a
 * transaction runs. When the transaction completes it publishes the batch, and RunCommand replays
 * a batch inside a new transaction.
 */
namespace CefSharpScraper.Forms.Persistence
{
    using CefSharpScraper.Project.Serialization;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using Utilities;

    /// <summary>
    /// Factory and combinators that build and adapt command types from reverse, serialize and
    /// deserialize functions.
    /// </summary>
    public static class CommandType
    {
        public static CommandType<T> Create<T>(
            Func<T, T> reverseCommand,
            Func<T, object> serializeCommand,
            Func<object, T> deserializeCommand) => new CommandType<T>(reverseCommand, serializeCommand, deserializeCommand);

        /// <summary>
        /// Reversing a sequence reverses each item and then flips the order, so the last change is
        /// undone first. Serializing yields a List&lt;object&gt; of the serialized items;
        /// deserializing accepts any IEnumerable and maps each element back.
        /// </summary>
        public static ICommandType<IEnumerable<T>, List<T>> Nest<T>(
            this ICommandType<T, T> commandType) => new CommandType<IEnumerable<T>, List<T>>(
                enumerable =>
                {
                    // For input [a, b], this gives [rev a, rev b]; the next line turns it into
                    // [rev b, rev a].
                    var l = new List<T>(enumerable.Select(commandType.ReverseCommand));
                    l.Reverse();
                    return l;
                },
                enumerable => new List<object>(enumerable.Select(commandType.SerializeCommand)),
                list => new List<T>(((IEnumerable)list).Cast<object>().Select(commandType.DeserializeCommand)));

        /// <summary>
        /// As Nest, each item is reversed and the order is then flipped, into an immutable list.
        /// </summary>
        public static ICommandType<ImmutableList<T>> ImmutableNest<T>(
            this ICommandType<T, T> commandType) => Create<ImmutableList<T>>(
                imm => imm.Select(commandType.ReverseCommand).Reverse().ToImmutableList(),
                imm => imm.Select(commandType.SerializeCommand).ToList(),
                obj => ((List<object>)obj).Select(commandType.DeserializeCommand).ToImmutableList());

        /// <summary>
        /// Wraps a single item as a one-element array for the sequence type and takes First() of
        /// each result. An empty result throws, and any items after the first are dropped.
        /// </summary>
        public static ICommandType<T> Flatten<T>(
            this ICommandType<IEnumerable<T>> ct) => ct.Map(
                e => e.First(),
                t => new[] { t });

        /// <summary>
        /// Adapts a command type to T: unmap converts T into the input type before each call, and
        /// map converts each output back. SOut : SIn lets the reversed or deserialized value pass
        /// through unchanged.
        /// </summary>
        public static ICommandType<T> Map<SIn, SOut, T>(
            this ICommandType<SIn, SOut> ct,
            Func<SOut, T> map,
            Func<T, SIn> unmap)
            where SOut : SIn =>
                new CommandType<T>(
                    c => map(ct.ReverseCommand(unmap(c))),
                    t => ct.SerializeCommand(unmap(t)),
                    s => map(ct.DeserializeCommand(s)));

        /// <summary>
        /// Re-exposes the command type as T by casting through object. TOut : T guarantees those
        /// casts succeed, and T : TIn lets a T be passed where TIn is expected.
        /// </summary>
        public static ICommandType<T> As<TIn, TOut, T>(
            this ICommandType<TIn, TOut> commandType)
            where TOut : TIn, T
            where T : TIn =>
                new CommandType<T>(
                    c => (T)(object)commandType.ReverseCommand(c),
                    c => commandType.SerializeCommand(c),
                    o => (T)(object)commandType.DeserializeCommand(o));

        /// <summary>
        /// Views the command type entirely in terms of its input type.
        /// </summary>
        public static ICommandType<TIn> AsIn<TIn, TOut>(
            this ICommandType<TIn, TOut> commandType)
            where TOut : TIn =>
                commandType.As<TIn, TOut, TIn>();

        /// <summary>
        /// Views the command type entirely in terms of its output type; TransactionCommand uses
        /// this to work on List rather than IEnumerable.
        /// </summary>
        public static ICommandType<TOut> AsOut<TIn, TOut>(
            this ICommandType<TIn, TOut> commandType)
            where TOut : TIn =>
                commandType.As<TIn, TOut, TOut>();
    }

    /// <summary>
    /// Serialized form of a history entry, produced and consumed by
    /// HistoryEntry.GenerateCommandType.
    /// </summary>
    public class SerializedHistoryEntry
    {
        public EntryAttributes Attributes { get; set; }

        public object Command { get; set; }

        public SerializedHistoryEntry()
        {
        }

        public SerializedHistoryEntry(EntryAttributes attributes, object command)
        {
            Attributes = attributes;
            Command = command;
        }
    }

    /// <summary>
    /// Immutable pairing of a command with its flags.
    /// </summary>
    public class HistoryEntry<S>
    {
        public EntryAttributes Attributes { get; }

        public S Command { get; }

        /// <summary>
        /// True whenever the Undoable bit is set, whatever other flags are present.
        /// </summary>
        public bool Undoable => Attributes.HasFlag(EntryAttributes.Undoable);

        public HistoryEntry(
            EntryAttributes attributes,
            S command)
        {
            Attributes = attributes;
            Command = command;
        }

        /// <summary>
        /// Reversing keeps the attributes and reverses only the command. Deserializing expects a
        /// SerializedHistoryEntry and throws InvalidCastException for anything else.
        /// </summary>
        public static ICommandType<HistoryEntry<S>> GenerateCommandType(
            ICommandType<S, S> commandType) => CommandType.Create<HistoryEntry<S>>(
                args => new HistoryEntry<S>(args.Attributes, commandType.ReverseCommand(args.Command)),
                args => new SerializedHistoryEntry(args.Attributes, commandType.SerializeCommand(args.Command)),
                sarg =>
                {
                    var entry = (SerializedHistoryEntry)sarg;
                    return new HistoryEntry<S>(entry.Attributes, commandType.DeserializeCommand(entry.Command));
                });
    }

    /// <summary>
    /// Event data for CommandPerformed; the shortcut properties read through to the wrapped
    /// HistoryEntry.
    /// </summary>
    public class CommandPerformedEventArgs<S> : EventArgs
    {
        public HistoryEntry<S> HistoryEntry { get; }

        public EntryAttributes Attributes => HistoryEntry.Attributes;

        public bool Undoable => HistoryEntry.Undoable;

        public S Command => HistoryEntry.Command;

        public CommandPerformedEventArgs(
            HistoryEntry<S> historyEntry)
        {
            HistoryEntry = historyEntry;
        }

        public CommandPerformedEventArgs(
            EntryAttributes attributes,
            S command)
            : this(new HistoryEntry<S>(attributes, command))
        {
        }
    }

    /// <summary>
    /// Decorates an editable set with converters between items and their serialized form. Every
    /// collection call and event subscription is forwarded to the wrapped set through an interface
    /// cast. The cast throws if that set does not implement the interface.
    /// </summary>
    public class PersistentSet<T, S> : IPersistentSet<T, S>
    {
        private readonly IEditableSet<T> Editable;
        private readonly Func<T, S> _Serialize;
        /// <summary>
        /// Builds the item for a change's NewItem from its serialized form.
        /// </summary>
        private readonly Func<S, T> _DeserializeNew;
        /// <summary>
        /// Resolves the item for a change's OldItem from its serialized form.
        /// </summary>
        private readonly Func<S, T> _DeserializeOld;

        public int Count => ((IReadOnlyCollection<T>)Editable).Count;

        public event SetChangedEventHandler SetChanged
        {
            add
            {
                ((IObservableCollection<T>)Editable).SetChanged += value;
            }
            remove
            {
                ((IObservableCollection<T>)Editable).SetChanged -= value;
            }
        }

        public PersistentSet(
            IEditableSet<T> editable,
            Func<T, S> serialize,
            Func<S, T> deserializeNew,
            Func<S, T> deserializeOld)
        {
            // Every argument is required; a null throws ArgumentNullException here rather than
            // failing later during a change.
            Editable = editable ?? throw new ArgumentNullException(nameof(editable));
            _Serialize = serialize ?? throw new ArgumentNullException(nameof(serialize));
            _DeserializeNew = deserializeNew ?? throw new ArgumentNullException(nameof(deserializeNew));
            _DeserializeOld = deserializeOld ?? throw new ArgumentNullException(nameof(deserializeOld));
        }

        public void Add(
            T item) => ((IEditable<T>)Editable).Add(item);

        public bool Contains(
            object item) => ((IObservableSet<T>)Editable).Contains(item);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Editable).GetEnumerator();

        public void Remove(
            T item) => ((IEditable<T>)Editable).Remove(item);

        public void Replace(
            T oldItem,
            T newItem) => ((IReplacer<T>)Editable).Replace(oldItem, newItem);

        public IImmutableCollection<T> ToImmutable() => ((IObservableCollection<T>)Editable).ToImmutable();

        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)Editable).GetEnumerator();

        public S Serialize(
            T item) => _Serialize(item);

        public T DeserializeNew(
            S data) => _DeserializeNew(data);

        public T DeserializeOld(
            S data) => _DeserializeOld(data);
    }

    public static class PersistentSet
    {
        public static IPersistentSet<T, S> ToPersistent<T, S>(
            this IEditableSet<T> set,
            Func<T, S> serialize,
            Func<S, T> deserializeNew,
            Func<S, T> deserializeOld) => new PersistentSet<T, S>(set, serialize, deserializeNew, deserializeOld);

        /// <summary>
        /// For named items, old items are found by Name among the set's current members. A name
        /// that is missing makes First throw, and with duplicate names the first match wins.
        /// </summary>
        public static IPersistentSet<T, S> ToPersistent<T, S>(
            this IEditableSet<T> set,
            Func<T, S> serialize,
            Func<S, T> deserializeNew)
            where T : INamed
            where S : INamed =>
                set.ToPersistent(
                    serialize,
                    deserializeNew,
                    item => set.First(i => i.Name == item.Name));

        /// <summary>
        /// Passes the deserializers to SetChangeInfo.Lazy as functions, not as computed items,
        /// keeping the same mode.
        /// </summary>
        public static ISetChangeInfo<T> DeserializeChange<T, S>(this IPersistentSet<T, S> persistent, ISetChangeInfo<S> change) =>
            SetChangeInfo.Lazy<T>(
                change.Mode,
                () => persistent.DeserializeOld(change.OldItem),
                () => persistent.DeserializeNew(change.NewItem));

        public static ISetChangeInfo<S> SerializeChange<T, S>(this IPersistentSet<T, S> persistent, ISetChangeInfo<T> change) =>
            SetChangeInfo.Select(change, persistent.Serialize);

        private static void ApplyChange<T, S>(this IPersistentSet<T, S> persistent, ISetChangeInfo<S> change) =>
            persistent.DeserializeChange(change).ApplyTo(persistent);

        /// <summary>
        /// Applies changes in list order, each deserialized and then applied to the set, so later
        /// changes see the effect of earlier ones.
        /// </summary>
        public static void ApplyChanges<T, S>(this IPersistentSet<T, S> persistent, IReadOnlyList<ISetChangeInfo<S>> changes)
        {
            foreach (var change in changes)
            {
                persistent.ApplyChange(change);
            }
        }

        /// <summary>
        /// Subscribes to the set and forwards each event's changes to handler as a serialized list.
        /// Each change is cast to ISetChangeInfo&lt;T&gt;, so a change of another type throws. A
        /// named local function is used so the same delegate can be removed again. Disposing the
        /// returned object unsubscribes.
        /// </summary>
        public static IDisposable HandleChanges<T, S>(this IPersistentSet<T, S> persistent, Action<IReadOnlyList<ISetChangeInfo<S>>> handler) 
            where T : class
         {
            void PersistentSetChanged(object sender, ISetChangedEventArgs arg) => handler(arg.Changes.Cast<ISetChangeInfo<T>>().Select(persistent.SerializeChange).ToList());
            persistent.SetChanged += PersistentSetChanged;
            return ExplicitDisposable.Create(() => persistent.SetChanged -= PersistentSetChanged);
        }
    }

    /// <summary>
    /// Plain settable record of a change, with the typed items also exposed as object through the
    /// non-generic interface.
    /// </summary>
    public class SerializableSetChange<T> : ISetChangeInfo<T>
    {
        public SetChangedMode Mode { get; set; }

        public T OldItem { get; set; }
        public T NewItem { get; set; }
        object ISetChangeInfo.OldItem => OldItem;
        object ISetChangeInfo.NewItem => NewItem;

        public static SerializableSetChange<T> Serialize(ISetChangeInfo<T> setChange) => new SerializableSetChange<T>
        {
            Mode = setChange.Mode,
            NewItem = setChange.NewItem,
            OldItem = setChange.OldItem
        };
    }

    /// <summary>
    /// Singleton command type for a single set change.
    /// </summary>
    public class SetChangeCommandType<T> : ICommandType<ISetChangeInfo<T>>
    {
        public static SetChangeCommandType<T> Instance { get; } = new SetChangeCommandType<T>();

        private SetChangeCommandType()
        {
        }

        public ISetChangeInfo<T> ReverseCommand(ISetChangeInfo<T> command) => command.Reverse();

        public object SerializeCommand(ISetChangeInfo<T> command) => SerializableSetChange<T>.Serialize(command);

        /// <summary>
        /// Does no conversion; the data must already be an ISetChangeInfo&lt;T&gt;, such as the
        /// SerializableSetChange that SerializeCommand produces.
        /// </summary>
        public ISetChangeInfo<T> DeserializeCommand(object data) => (ISetChangeInfo<T>)data;
    }

    /// <summary>
    /// The changes made to one named set within a transaction.
    /// </summary>
    public class SetCommand<T> : ICommand<SetCommand<T>>
    {
        public string SetName { get; }

        public IReadOnlyList<ISetChangeInfo<T>> Changes { get; }

        ICommandType<SetCommand<T>> ICommand<SetCommand<T>>.Type => Type;

        public SetCommand(
            string setName,
            IReadOnlyList<ISetChangeInfo<T>> changes)
        {
            SetName = setName ?? throw new ArgumentNullException(nameof(setName));
            Changes = changes ?? throw new ArgumentNullException(nameof(changes));
        }

        private static ICommandType<SetCommand<T>> CreateCommandType()
        {
            // Reversing the changes list reverses each change and the list order.
            var changesType = SetChangeCommandType<T>.Instance.Nest();

            return CommandType.Create<SetCommand<T>>(
                command => new SetCommand<T>(command.SetName, changesType.ReverseCommand(command.Changes)),
                command => SerializableNamedPair.Create<object>(command.SetName, changesType.SerializeCommand(command.Changes)),
                data =>
                {
                    var pair = (SerializableNamedPair<object>)data;
                    return new SetCommand<T>(pair.Name, changesType.DeserializeCommand(pair.Value));
                });
        }

        public void Deconstruct(out string setName, out IReadOnlyList<ISetChangeInfo<T>> changes)
        {
            setName = SetName;
            changes = Changes;
        }

        /// <summary>
        /// Built once per T; reversing keeps SetName and reverses its change list.
        /// </summary>
        public static ICommandType<SetCommand<T>> Type { get; } = CreateCommandType();
    }

    /// <summary>
    /// An ordered batch of per-set commands gathered during one transaction.
    /// </summary>
    public class TransactionCommand<T> : ICommand<TransactionCommand<T>>, IEnumerable<SetCommand<T>>
    {
        /// <summary>
        /// Stores the given list itself, so commands added later appear in it.
        /// </summary>
        private readonly List<SetCommand<T>> Commands;

        ICommandType<TransactionCommand<T>> ICommand<TransactionCommand<T>>.Type => Type;

        /// <summary>
        /// Total number of individual changes across all set commands.
        /// </summary>
        public int ChangeCount => Commands.Sum(c => c.Changes.Count);

        /// <summary>
        /// Reversing reverses the order of the set commands and each command's change list. Map
        /// wraps the resulting List in a TransactionCommand and unwraps Commands for the inner
        /// type.
        /// </summary>
        public static ICommandType<TransactionCommand<T>> Type { get; } =
            SetCommand<T>.Type.Nest().AsOut().Map(c => new TransactionCommand<T>(c), c => c.Commands);

        private TransactionCommand(
            List<SetCommand<T>> commands)
        {
            Commands = commands;
        }

        public TransactionCommand()
            : this(new List<SetCommand<T>>())
        {
        }
        public void Add(string setName, IReadOnlyList<ISetChangeInfo<T>> setChanges) =>
            Commands.Add(new SetCommand<T>(setName, setChanges));

        public IEnumerator<SetCommand<T>> GetEnumerator() => Commands.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Commands.GetEnumerator();
    }

    /// <summary>
    /// Records changes to child persistent sets as transaction commands, and replays such commands.
    /// </summary>
    public class EnvironmentCommandable<T, S> : ICommandable<TransactionCommand<S>>, IDisposable
        where T : class
        where S : INamed
    {
        public ICommandType<TransactionCommand<S>> CommandType => TransactionCommand<S>.Type;

        private readonly ITransactionManager TransactionManager;
        private readonly IObservableSet<object> ParentSet;
        private readonly IReadOnlyDictionary<string, IPersistentSet<T, S>> ChildSets;
        private readonly DisposableSet Disposables = new DisposableSet();

        private bool Disposed = false;
        /// <summary>
        /// Change count from the most recent parent SetChanged event; each event overwrites it
        /// rather than adding to it.
        /// </summary>
        private int EnvironmentChangeCount;
        /// <summary>
        /// Collects child-set changes until the next TransactionComplete, then is replaced.
        /// </summary>
        private TransactionCommand<S> CurrentTransaction;

        public event CommandPerformedEventHandler<TransactionCommand<S>> CommandPerformed;

        public EnvironmentCommandable(
            ITransactionManager transactionManager,
            IObservableSet<object> parentSet,
            IReadOnlyDictionary<string, IPersistentSet<T, S>> childSets)
        {
            TransactionManager = transactionManager;
            ParentSet = parentSet;
            ChildSets = childSets;
            // Must exist before the child handlers below can append to it.
            CurrentTransaction = new TransactionCommand<S>();
            TransactionManager.TransactionComplete += Environment_TransactionComplete;
            ParentSet.SetChanged += Environment_SetChanged;
            Disposables.Add(() => TransactionManager.TransactionComplete -= Environment_TransactionComplete);
            Disposables.Add(() => ParentSet.SetChanged -= Environment_SetChanged);
            // Each handler reads CurrentTransaction when it fires, so changes go into whichever
            // batch is current then.
            foreach (var (setName, persistent) in ChildSets)
            {
                Disposables.Add(persistent.HandleChanges(changes => CurrentTransaction.Add(setName, changes)));
            }
        }

        /// <summary>
        /// Keeps only the count of this event's changes, for comparison at transaction completion.
        /// </summary>
        private void Environment_SetChanged(object sender, ISetChangedEventArgs e)
        {
            EnvironmentChangeCount = e.Changes.Count;
        }

        /// <summary>
        /// Publishes the batch on success and marks it Undoable only when the parent's last
        /// reported change count equals the collected total. For example, 3 parent changes against
        /// child batches of 2 and 1 gives Undoable, while 3 against 2 gives None.
        /// </summary>
        private void Environment_TransactionComplete(object sender, TransactionCompleteEventArgs arg)
        {
            void Environment_TransactionComplete_Unsafe()
            {
                if (arg.Succeeded)
                {
                    CommandPerformed?.Invoke(this, new CommandPerformedEventArgs<TransactionCommand<S>>(
                        EnvironmentChangeCount == CurrentTransaction.Sum(sc => sc.Changes.Count)
                            ? EntryAttributes.Undoable
                            : EntryAttributes.None,
                        CurrentTransaction));
                }
                // Reset after a failed transaction as well, so its changes are not carried into
                // the next batch.
                CurrentTransaction = new TransactionCommand<S>();
            }
            "Environment_TransactionComplete Failed.".LogException(Environment_TransactionComplete_Unsafe);
        }

        /// <summary>
        /// Applies each set command to the child set of the same name inside one transaction. An
        /// unknown set name throws KeyNotFoundException.
        /// </summary>
        public void RunCommand(TransactionCommand<S> transaction) => TransactionManager.PerformTransaction(() =>
        {
            foreach (var (setName, changes) in transaction)
            {
                ChildSets[setName].ApplyChanges(changes);
            }
        });

        /// <summary>
        /// Idempotent; the first call unsubscribes every handler registered in the constructor.
        /// </summary>
        public void Dispose()
        {
            if (!Disposed)
            {
                Disposed = true;
                Disposables.Dispose();
            }
        }
    }

    /// <summary>
    /// Serialized project set item whose name is the Data object's name; reading it through INamed
    /// with Data null throws NullReferenceException.
    /// </summary>
    public class SerializedProjectSetItem : INamed
    {
        string INamed.Name => Data.Name;
        public INamed Data { get; set; }
    }
}
