// Stand-in for the maker's LambdaGUI library (not available): the editor-manager plumbing of the
// program's docked editors, for real: each project collection has a container that makes its editor
// window when one of its elements is first edited, and the manager finds the container of an element.
// An open window follows its element when the collection replaces it and closes when it is removed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LambdaGUI.Forms;
using Utilities;
using WeifenLuo.WinFormsUI.Docking;

namespace LambdaGUI
{
    /// <summary>Makes and keeps the editor window of one collection.</summary>
    public class EditorContainer
    {
        private readonly Func<object, IEditorForm> Create;
        private readonly bool OnePerElement;
        /// <summary>The open windows, by the element each edits.</summary>
        private readonly Dictionary<object, IEditorForm> Forms = new Dictionary<object, IEditorForm>();

        /// <summary>One window edits every element of the collection.</summary>
        public EditorContainer(Func<IEditorForm> create)
        {
            Create = _ => create();
        }

        /// <summary>Each element gets a window made for it.</summary>
        public EditorContainer(Func<object, IEditorForm> create)
        {
            Create = create;
            OnePerElement = true;
        }

        public void Edit(object element)
        {
            var form = OnePerElement ? Forms.TryGetValue(element, out var own) ? own : null : Forms.Values.FirstOrDefault();
            if (form == null || form.IsDisposed) form = Create(element);
            if (!OnePerElement) Forms.Clear();
            Forms[element] = form;
            form.Edit(element);
        }

        /// <summary>After a change of the collection: a window follows its replaced element, and closes when the collection no longer holds it.</summary>
        public void Follow(IObservableSet<object> collection, ISetChangedEventArgs args)
        {
            foreach (var change in args.Changes.Where(c => c.Mode == SetChangedMode.Replace && c.OldItem != null && Forms.ContainsKey(c.OldItem)))
            {
                var form = Forms[change.OldItem];
                Forms.Remove(change.OldItem);
                Forms[change.NewItem] = form;
                if (!form.IsDisposed) form.Follow(change.NewItem);
            }
            foreach (var gone in Forms.Where(f => !collection.Contains(f.Key)).ToList())
            {
                Forms.Remove(gone.Key);
                if (!gone.Value.IsDisposed) gone.Value.Close();
            }
        }

        public void Close()
        {
            foreach (var form in Forms.Values.Where(f => !f.IsDisposed).ToList()) form.Close();
            Forms.Clear();
        }
    }
}

namespace LambdaGUI.Utils
{
    public interface IEditorManager
    {
        void Edit(object element);
    }

    /// <summary>Opens the editor of an element: the one registered for the collection that holds it.</summary>
    public class EditorManager : IEditorManager
    {
        private readonly List<(IObservableSet<object> collection, EditorContainer container, SetChangedEventHandler follow)> Containers = new List<(IObservableSet<object>, EditorContainer, SetChangedEventHandler)>();

        public EditorContainer this[IObservableSet<object> collection]
        {
            set
            {
                Forget(c => c.collection == collection);
                SetChangedEventHandler follow = (sender, args) => value.Follow(collection, args);
                collection.SetChanged += follow;
                Containers.Add((collection, value, follow));
            }
        }

        public void Edit(object element)
        {
            var found = Containers.FirstOrDefault(c => c.collection.Contains(element));
            if (found.container == null) throw new ArgumentException("No editor edits this element.");
            found.container.Edit(element);
        }

        /// <summary>Closes every editor window and forgets the collections.</summary>
        public void Clear()
        {
            Containers.ForEach(c => c.container.Close());
            Forget(c => true);
        }

        private void Forget(Predicate<(IObservableSet<object> collection, EditorContainer container, SetChangedEventHandler follow)> match)
        {
            Containers.FindAll(match).ForEach(c => c.collection.SetChanged -= c.follow);
            Containers.RemoveAll(match);
        }
    }

    /// <summary>The thread of a control: work from other threads is marshalled onto it.</summary>
    public class ControlSyncContext : ISyncContext
    {
        private readonly Control Control;
        public ControlSyncContext(Control control) { Control = control; }
        public T InvokeIfRequired<T>(Func<T> func)
        {
            if (!Control.InvokeRequired) return func();
            // Mono's Invoke wraps what the work throws; the caller gets the work's own exception.
            try { return (T)Control.Invoke(func); }
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
        public void InvokeIfRequired(Action action) => InvokeIfRequired(() => { action(); return true; });
    }
}

namespace LambdaGUI.Forms
{
    /// <summary>A control that edits one element at a time.</summary>
    public interface IEditor
    {
        void Edit(object element);
    }

    public interface IEditorForm
    {
        bool IsDisposed { get; }
        void Edit(object element);
        /// <summary>Edits the element from now on, without coming to the front.</summary>
        void Follow(object element);
        void Close();
    }

    /// <summary>What an editor window's buttons can do now.</summary>
    public class ButtonStatus { }

    public interface IHasButtonStatus
    {
        IPropertySource<ButtonStatus> ButtonStatusProperty { get; }
    }

    /// <summary>A docked window around an editor control.</summary>
    public class EditorForm : DockContent, IEditorForm
    {
        private readonly Control Editor;
        private readonly DockPanel DockManager;

        public EditorForm(Control editor, DockPanel dockManager)
        {
            Editor = editor;
            DockManager = dockManager;
            Text = editor.Text;
            editor.Dock = DockStyle.Fill;
            Controls.Add(editor);
        }

        public void Edit(object element)
        {
            Follow(element);
            if (DockPanel == null) Show(DockManager, DockState.Document);
            else Activate();
        }

        public void Follow(object element)
        {
            ((IEditor)Editor).Edit(element);
            Text = element is INamed named ? named.Name : element.ToString();
        }
    }

    public static class EditorForms
    {
        public static EditorForm CreateEditorForm(this Control editor, DockPanel dockManager) => new EditorForm(editor, dockManager);
    }
}
