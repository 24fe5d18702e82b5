// Stand-in for the maker's LambdaGUI library (not available): the language console's context and
// project interfaces, the user's term source, and the database of the language. The console's
// evaluation is the plain stand-in: it keeps code but does not run it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LambdaGUI.Forms;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.LambdaEnvironment;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Core.TypeChecking;
using TreeLanguage.Utils;
using Utilities;

namespace LambdaGUI.Lambda
{
    /// <summary>The term source of the code the user writes.</summary>
    public class UserTermSource : ITermSource
    {
        public static readonly UserTermSource Instance = new UserTermSource();
        public static readonly ICodedElementGenerator Generator = new CodeTermGenerator();
        ICodedElementGenerator ITermSource.Generator => Generator;
    }

    /// <summary>A project as the console sees it: its environment and its data.</summary>
    public interface ILambdaProject
    {
        EnvironmentManager EnvManager { get; }
        IUniversalDatabase<DatabaseElement> Database { get; }
    }

    /// <summary>What preparing a term to run found: the globals it assigns.</summary>
    public class RunInfo
    {
        public readonly ILambdaTerm Term;
        public readonly IReadOnlyCollection<string> Assignments;
        public RunInfo(ILambdaTerm term, IReadOnlyCollection<string> assignments) { Term = term; Assignments = assignments; }
    }

    public interface IConsoleContext : IContext
    {
        ILambdaProject Project { get; }
        IConverter Converter { get; }
        IExtraInfo ExtraInfo { get; }
        ITopElementEditor Editor { get; }
        RunInfo PrepareToRun(ILambdaTerm term);
        Task PrepareForExecution();
        Task PrepareForEdition();
    }

    /// <summary>The context the console runs code in.</summary>
    public abstract partial class ConsoleContext : IConsoleContext, IDisposable
    {
        public ILambdaProject Project { get; }
        public IConverter Converter { get; }
        public ITopElementEditor Editor { get; }
        public IThreadLogger Logger { get; }
        public IExtraInfo ExtraInfo => NoExtraInfo.Instance;
        public ITypeEnvironment Environment => Project.EnvManager.Environment;
        public bool Disposed { get; private set; }

        protected ConsoleContext(IConverter converter, ILambdaProject project, ITopElementEditor editor, IThreadLogger logger)
        {
            Converter = converter;
            Project = project;
            Editor = editor;
            Logger = logger;
        }

        /// <summary>The globals that the term's code assigns: the names of its Name = ... elements.</summary>
        public virtual RunInfo PrepareToRun(ILambdaTerm term) =>
            new RunInfo(term, System.Text.RegularExpressions.Regex.Matches(term.Code, @"(?m)^\s*(@?[\w.]+)\s*=(?!=)").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).ToList());

        public virtual Task PrepareForExecution() => Task.CompletedTask;
        public virtual Task PrepareForEdition() => Task.CompletedTask;

        /// <summary>Reloads what the project's code refers to; the stand-in console keeps no references.</summary>
        public Task ReloadReferences() => Task.CompletedTask;

        protected virtual void Dispose(bool disposing) => Disposed = true;
        public void Dispose() => Dispose(true);
    }

    /// <summary>A value's type, in a console context.</summary>
    public class TypedContext
    {
        public readonly IConsoleContext Context;
        public readonly MetaType Type;
        public TypedContext(IConsoleContext context, MetaType type) { Context = context; Type = type; }

        /// <summary>Reads the whole value at once, by writing it through a writer that keeps nothing.</summary>
        public IStackAction<ILambdaValue> Eager(IStackAction<ILambdaValue> thunk)
        {
            var writer = new DummyDataWriter(Context.Converter.ConvertType(Substitutions.Empty, Context.ExtraInfo, Type));
            return Context.Converter.ConvertValue(false, Substitutions.Empty, Type, thunk, writer).Continue(_ => thunk);
        }
    }

    /// <summary>
    /// The items of a universal database as globals of the language ("Data.name"), kept in step with
    /// the database.
    /// </summary>
    public class LambdaDatabase<T> : IUniversalDatabase<DatabaseElement> where T : IUniversalDatabaseItem
    {
        public class Element : DatabaseElement<T>, INamedTopElement
        {
            public override string Name { get; }
            public TopElementKind Kind => TopElementKind.BuiltIn;
            public Element(string prefix, T item) : base(item.Name, item) { Name = prefix + item.Name; }
        }

        private readonly string Prefix;
        private readonly IUniversalDatabase<T> Database;
        private readonly EnvironmentManager.Page<Element> Page;
        public IObservableSet<DatabaseElement<T>> Items => Page;

        public LambdaDatabase(string prefix, EnvironmentManager envManager, IConverter converter, IUniversalDatabase<T> database)
        {
            Prefix = prefix;
            Database = database;
            Page = new EnvironmentManager.Page<Element>(InternalTermSource.Instance, envManager);
            Page.AddElements(database.Select(pair => new Element(prefix, pair.Value)));
        }

        public bool ContainsName(string name) => Database.ContainsName(name);
        public IMaybe<DatabaseElement<T>> TryGetValue(string name) => Maybe.WhenFirst(Page, e => e.ItemName == name).Select(e => (DatabaseElement<T>)e);
        IMaybe<DatabaseElement> IUniversalDatabase<DatabaseElement>.TryGetValue(string name) => TryGetValue(name);

        public DatabaseElement<T> Add(string name, UniversalType type) => AddElement(Database.Add(name, type));
        DatabaseElement IUniversalDatabase<DatabaseElement>.Add(string name, UniversalType type) => Add(name, type);
        public DatabaseElement<T> Set(string name, UniversalType type)
        {
            Remove(name);
            return Add(name, type);
        }

        private DatabaseElement<T> AddElement(T item)
        {
            var element = new Element(Prefix, item);
            Page.Add(element);
            return element;
        }

        public bool Remove(string name)
        {
            foreach (var element in Page.Where(e => e.ItemName == name).ToList()) Page.Remove(element);
            return Database.Remove(name);
        }

        public IEnumerator<INamedPair<DatabaseElement>> GetEnumerator() => Page.Select(e => NamedPair.Create<DatabaseElement>(e.ItemName, e)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() => Database.Dispose();
    }

    public static class LambdaDatabase
    {
        /// <summary>The item of this name, made when there is none; nothing when it exists with another type.</summary>
        public static IMaybe<IUniversalDatabaseItem> GetOrAdd(IUniversalDatabase<DatabaseElement> database, string name, UniversalType type, bool create)
        {
            var existing = database.TryGetValue(name);
            if (existing.HasValue)
                return existing.Value.UniversalType.IsSameAs(type, true) ? Maybe.Just(existing.Value.Item) : Maybe.Nothing<IUniversalDatabaseItem>();
            return create ? Maybe.Just(database.Add(name, type).Item) : Maybe.Nothing<IUniversalDatabaseItem>();
        }
    }
}

namespace LambdaGUI.Utils
{
    /// <summary>The thread an editor's work is marshalled onto.</summary>
    public interface ISyncContext
    {
        T InvokeIfRequired<T>(Func<T> func);
        void InvokeIfRequired(Action action);
    }

    /// <summary>No thread: work runs where it is called.</summary>
    public sealed class NoSyncContext : ISyncContext
    {
        public static readonly NoSyncContext Instance = new NoSyncContext();
        public T InvokeIfRequired<T>(Func<T> func) => func();
        public void InvokeIfRequired(Action action) => action();
    }
}

namespace LambdaGUI.Forms
{
    using LambdaGUI.Utils;

    /// <summary>What edits the top elements of a project.</summary>
    public interface ITopElementEditor
    {
        ISyncContext SyncContext { get; }
        void Edit(ITopElement element);
    }
}
