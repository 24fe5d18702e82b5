// Stand-in for the maker's TreeLanguage library (not available): the environment of the scripting
// language. This plain stand-in keeps the top elements (built-ins and code) by name, so they can be
// looked up, listed and called; it does not type-check or evaluate the language, and says so where a
// caller asks it to run code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;

namespace TreeLanguage.Core
{
    /// <summary>What an evaluation runs in: the environment and where it logs.</summary>
    public interface IContext : IStackMonadContext
    {
        ITypeEnvironment Environment { get; }
        IThreadLogger Logger { get; }
    }

    public enum TopElementKind { BuiltIn, Assignment, Other }

    public interface INamedTopElement : ITopElement
    {
        TopElementKind Kind { get; }
    }

    /// <summary>A global given by .NET code: its name, its type and its value.</summary>
    public interface IBuiltInElement : INamedTopElement
    {
        ClosedType Type { get; }
        IStackAction<ILambdaValue> Thunk { get; }
    }

    public class BuiltInElement : IBuiltInElement
    {
        public string Name { get; }
        public ClosedType Type { get; }
        public IStackAction<ILambdaValue> Thunk { get; }
        public TopElementKind Kind => TopElementKind.BuiltIn;
        public BuiltInElement(string name, ClosedType type, IStackAction<ILambdaValue> thunk) { Name = name; Type = type; Thunk = thunk; }
        public override string ToString() => Name + " : " + Type;
    }

    /// <summary>Makes built-ins from signatures written in the language's type syntax.</summary>
    public static class BuiltInMaker
    {
        private static ClosedType FunctionType(string arguments, string result) =>
            new ClosedType(CompositeType.Of("FUNC", MetaType.ParseAll(arguments).Concat(new[] { MetaType.Parse(result) }).ToArray()), AttributeSet.Empty);

        /// <summary>A function whose body runs, with the caller's context, when it is applied.</summary>
        public static IBuiltInElement LazyFunction(string name, string arguments, string result, Func<IContext, ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> body) =>
            new BuiltInElement(name, FunctionType(arguments, result), StackMonad.Complete<ILambdaValue>(new LambdaFunction(args =>
                StackMonad.Replace((ct, run) => body((IContext)run.UserContext, args)))));

        public static IBuiltInElement LazyFunction(string name, string arguments, string result, Func<ICountable<IStackAction<ILambdaValue>>, IStackAction<ILambdaValue>> body) =>
            LazyFunction(name, arguments, result, (context, args) => body(args));

        /// <summary>A value made, with the caller's context, each time it is read.</summary>
        public static IBuiltInElement LazyValue(string name, string type, Func<IContext, IStackAction<ILambdaValue>> body) =>
            new BuiltInElement(name, new ClosedType(MetaType.Parse(type), AttributeSet.Empty), StackMonad.Replace((ct, run) => body((IContext)run.UserContext)));
    }

    /// <summary>The globals of an environment by name.</summary>
    public interface ITypeEnvironment
    {
        IReadOnlyDictionary<string, ITopElement> TopElements { get; }
        IExtraInfo ExtraInfo { get; }
    }

    public static class TypeEnvironmentExtensions
    {
        /// <summary>The global of this name; throws when there is none.</summary>
        public static ITopElement Get(this ITypeEnvironment environment, string name) =>
            environment.TopElements.TryGetValue(name, out var element) ? element : throw new KeyNotFoundException($"'{name}' is not defined.");

        public static FunctionCall AsFunction(this ITopElement element) =>
            element is IBuiltInElement builtIn ? new FunctionCall(builtIn) : throw new LambdaEvaluationException($"'{element.Name}' is not a built-in function.");
    }

    /// <summary>Calls a built-in function with values.</summary>
    public class FunctionCall
    {
        private readonly IBuiltInElement Element;
        public FunctionCall(IBuiltInElement element) { Element = element; }
        public IStackAction<ILambdaValue> Call(IContext context, ICountable<ILambdaValue> arguments) =>
            Element.Thunk.Continue(f => ((ILambdaFunction)f).ApplyTo(arguments.SelectLazy(StackMonad.Complete)));
    }

    /// <summary>An environment being built: later elements replace earlier ones of the same name.</summary>
    public class EnvironmentBuilder : ITypeEnvironment
    {
        private readonly Dictionary<string, ITopElement> Elements;
        public EnvironmentBuilder(IEnumerable<ITopElement> elements = null) { Elements = (elements ?? new ITopElement[0]).ToDictionary(e => e.Name); }
        public IReadOnlyDictionary<string, ITopElement> TopElements => Elements;
        public IExtraInfo ExtraInfo => NoExtraInfo.Instance;
        public void AddTopElements(params ITopElement[] elements) => AddTopElements((IEnumerable<ITopElement>)elements);
        public void AddTopElements(IEnumerable<ITopElement> elements)
        {
            foreach (var element in elements) Elements[element.Name] = element;
        }
    }

    public class PlainEnvironment : ITypeEnvironment
    {
        public IReadOnlyDictionary<string, ITopElement> TopElements { get; }
        public PlainEnvironment(IEnumerable<ITopElement> elements) { TopElements = elements.ToDictionary(e => e.Name); }
        public IExtraInfo ExtraInfo => NoExtraInfo.Instance;
        public EnvironmentBuilder ToBuilder() => new EnvironmentBuilder(TopElements.Values);

        /// <summary>
        /// The language's own library, kept in the engine's format. The stand-in engine cannot read
        /// that format; a missing file gives no elements, and a present one is refused.
        /// </summary>
        public static IEnumerable<ITopElement> Deserialize(string path)
        {
            if (!File.Exists(path)) return new ITopElement[0];
            throw new NotSupportedException($"'{path}' is in the scripting engine's own format, which this stand-in does not read.");
        }
    }

    /// <summary>The environment of the language's console: no built-ins of the stand-in engine.</summary>
    public static class ConsoleEnvironment
    {
        public static readonly PlainEnvironment Instance = new PlainEnvironment(new ITopElement[0]);
    }

    /// <summary>What preparing code to run gives.</summary>
    public class RunPreparation
    {
        public readonly IStackAction<ILambdaValue> Thunk;
        public RunPreparation(IStackAction<ILambdaValue> thunk) { Thunk = thunk; }
    }

    public static class TypeEnvironment
    {
        public const string NotEvaluated = "This build has a stand-in for the scripting engine: it keeps code but does not type-check or evaluate it.";

        public class Types
        {
            public readonly IReadOnlyList<INamedPair<ClosedType>> Globals;
            public Types(IReadOnlyList<INamedPair<ClosedType>> globals) { Globals = globals; }
        }

        /// <summary>The types of the built-ins; code of the language has no types here.</summary>
        public static Types GetTypes(this ITypeEnvironment environment) =>
            new Types(environment.TopElements.Values.OfType<IBuiltInElement>().Select(b => NamedPair.Create(b.Name, b.Type)).ToList());

        /// <summary>Code is not evaluated by the stand-in: running it fails with a message saying so.</summary>
        public static RunPreparation PrepareToRun(ITypeEnvironment environment, ILambdaTerm term, bool allowActions) =>
            new RunPreparation(StackMonad.Fail<ILambdaValue>(new LambdaEvaluationException(NotEvaluated)));
    }
}

namespace TreeLanguage.Core
{
    /// <summary>What every environment manager has: the environment it makes.</summary>
    public abstract class UnsafeEnvironmentManagerBase
    {
        public abstract ITypeEnvironment Environment { get; }
    }

    /// <summary>
    /// The environment of a project: the base environment with the elements of its pages. Changes
    /// made inside a transaction are told when it commits (each page its own, then the manager all
    /// of them in one batch), before its commit handlers run, and undone when it is not committed.
    /// </summary>
    public class EnvironmentManager : UnsafeEnvironmentManagerBase, ITransactionManager, IObservableSet<object>
    {
        private readonly ITypeEnvironment BaseEnvironment;
        private readonly List<IPage> Pages = new List<IPage>();
        private readonly List<(object sender, ISetChangedEventArgs args)> Pending = new List<(object, ISetChangedEventArgs)>();
        private readonly List<Action> Undo = new List<Action>();
        private readonly List<TransactionHandlers> Handlers = new List<TransactionHandlers>();
        private int Depth;

        public event SetChangedEventHandler SetChanged;
        public event EventHandler<TransactionCompleteEventArgs> TransactionComplete;

        private IEnumerable<object> Elements => Pages.SelectMany(p => p.Elements);
        public int Count => Elements.Count();
        public bool Contains(object item) => Elements.Contains(item);
        public IImmutableCollection<object> ToImmutable() => Elements.ToList().AsCollection();
        public IEnumerator<object> GetEnumerator() => Elements.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public EnvironmentManager(ITypeEnvironment baseEnvironment) { BaseEnvironment = baseEnvironment; }

        public bool InTransaction => Depth > 0;

        public override ITypeEnvironment Environment =>
            new EnvironmentBuilder(BaseEnvironment.TopElements.Values.Concat(Pages.SelectMany(p => p.Elements)));

        private interface IPage
        {
            IEnumerable<ITopElement> Elements { get; }
        }

        public class Transaction : IDisposable
        {
            private readonly EnvironmentManager Manager;
            private bool Ended;
            internal Transaction(EnvironmentManager manager)
            {
                Manager = manager;
                Manager.Depth++;
            }

            public void Commit()
            {
                if (Ended) return;
                Ended = true;
                Manager.End(true);
            }

            public void Dispose()
            {
                if (Ended) return;
                Ended = true;
                Manager.End(false);
            }
        }

        public Transaction CreateTransaction() => new Transaction(this);

        public void PerformTransaction(Action action, params TransactionHandlers[] handlers)
        {
            using (var transaction = CreateTransaction())
            {
                Handlers.AddRange(handlers);
                action();
                transaction.Commit();
            }
        }

        private void End(bool commit)
        {
            if (--Depth > 0) return;
            var handlers = Handlers.ToList();
            var pending = Pending.ToList();
            var undo = Undo.ToList();
            Handlers.Clear();
            Pending.Clear();
            Undo.Clear();
            if (commit)
            {
                foreach (var (sender, args) in pending) (sender as IPageEvents)?.Raise(args);
                if (pending.Count > 0)
                    SetChanged?.Invoke(this, new SetChangedEventArgs<object>(pending.SelectMany(p => p.args.Changes)
                        .Select(c => (ISetChangeInfo<object>)new SetChangeInfo<object>(c.Mode, c.OldItem, c.NewItem)).ToList()));
                foreach (var h in handlers) h.OnCommitAction?.Invoke();
            }
            else
            {
                undo.Reverse();
                foreach (var u in undo) u();
                foreach (var h in handlers) h.OnRollbackAction?.Invoke();
            }
            TransactionComplete?.Invoke(this, new TransactionCompleteEventArgs(commit));
        }

        private interface IPageEvents
        {
            void Raise(ISetChangedEventArgs args);
        }

        /// <summary>A change made outside a transaction is a transaction of its own.</summary>
        private void Changed(object sender, ISetChangedEventArgs args, Action undo)
        {
            using (var transaction = CreateTransaction())
            {
                Pending.Add((sender, args));
                Undo.Add(undo);
                transaction.Commit();
            }
        }

        /// <summary>A set of elements of one term source in the environment.</summary>
        public class Page<T> : IEditableSet<T>, IPage, IPageEvents, ITransactionManager where T : class
        {
            private readonly List<T> Items = new List<T>();
            private readonly ITermSource Source;
            public EnvironmentManager EnvManager { get; }
            public event SetChangedEventHandler SetChanged;

            public Page(ITermSource source, EnvironmentManager envManager)
            {
                Source = source;
                EnvManager = envManager;
                envManager.Pages.Add(this);
            }

            public ICodedElementGenerator Generator => Source.Generator;
            public IReadOnlyList<T> TopElements => Items.ToList();
            IEnumerable<ITopElement> IPage.Elements => Items.OfType<ITopElement>();
            public int Count => Items.Count;
            public bool InTransaction => EnvManager.InTransaction;
            public bool Contains(object item) => item is T t && Items.Contains(t);
            public IImmutableCollection<T> ToImmutable() => Items.ToList().AsCollection();
            public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
            void IPageEvents.Raise(ISetChangedEventArgs args) => SetChanged?.Invoke(this, args);

            public void PerformTransaction(Action action, params TransactionHandlers[] handlers) => EnvManager.PerformTransaction(action, handlers);
            public event EventHandler<TransactionCompleteEventArgs> TransactionComplete
            {
                add => EnvManager.TransactionComplete += value;
                remove => EnvManager.TransactionComplete -= value;
            }

            private void Change(ISetChangeInfo<T> change, Action undo) => EnvManager.Changed(this, new SetChangedEventArgs<T>(new[] { change }), undo);

            /// <summary>Two elements of a page never have one name.</summary>
            private void CheckName(T item, T replaced = null)
            {
                if (item is ITopElement named && Items.OfType<ITopElement>().Any(e => !ReferenceEquals(e, replaced) && e.Name == named.Name))
                    throw new ArgumentException($"An element named '{named.Name}' already exists.");
            }

            public void Add(T item)
            {
                CheckName(item);
                Items.Add(item);
                Change(SetChangeInfo.Add(item), () => Items.Remove(item));
            }

            public void Remove(T item)
            {
                var index = Items.IndexOf(item);
                if (index < 0) return;
                Items.RemoveAt(index);
                Change(SetChangeInfo.Remove(item), () => Items.Insert(index, item));
            }

            public void Replace(T oldItem, T newItem)
            {
                var index = Items.IndexOf(oldItem);
                if (index < 0) throw new ArgumentException("The element is not in the page.");
                CheckName(newItem, oldItem);
                Items[index] = newItem;
                Change(SetChangeInfo.Replace(oldItem, newItem), () => Items[index] = oldItem);
            }

            /// <summary>
            /// Renames the global in the code of the page's elements, as a whole name with or without
            /// its @; the elements named by it are renamed too when definitions is set.
            /// </summary>
            public void ReplaceGlobals(string oldName, string newName, bool definitions)
            {
                var reference = new System.Text.RegularExpressions.Regex(@"(?<![\w.@])(@?)" + System.Text.RegularExpressions.Regex.Escape(oldName) + @"(?![\w])");
                var definition = new System.Text.RegularExpressions.Regex(@"^\s*@?([\w.]+)\s*=");
                foreach (var element in Items.OfType<ICodedTopElement>().ToList())
                {
                    var name = definition.Match(element.Code).Groups[1];
                    var code = reference.Replace(element.Code, match => !definitions && name.Success && match.Index + match.Groups[1].Length == name.Index
                        ? match.Value : match.Groups[1].Value + newName);
                    if (code != element.Code)
                        Replace((T)element, (T)TreeLanguage.Parsing.LambdaCompiler.CompileTopElements(Generator, code).Single());
                }
            }

            public Page<T> AddElements(IEnumerable<T> items)
            {
                PerformTransaction(() =>
                {
                    foreach (var item in items.ToList()) Add(item);
                });
                return this;
            }

            public void RemoveElements(IEnumerable<T> items) => PerformTransaction(() =>
            {
                foreach (var item in items.ToList()) Remove(item);
            });
        }
    }
}
