/*
 * Collects recorded browser states with their screenshots into an observable set, each tagged with
 * the element and term in use when it was recorded. Prepare clears the set and sets the term. Each
 * Add wraps an element's state in a SavedState and posts it to the set through the given
 * synchronization context. Complete pushes any state still pending. Each instance takes its id
 * from a process-wide counter.
 */
using static CefSharpShared.States.RecordingBrowser;
using CefSharpScraper.Lambda;
using System.Threading;
using System.Drawing;
using Utilities;
using TreeLanguage.Core;

namespace CefSharpScraper
{
    public class SavedState
    {
        public class SavedElements
        {
            private readonly SynchronizationContext SyncContext;
            private SavedState CurrentState = null;
            private readonly object CurrentStateLock = new object();
            public readonly Size BitmapSize = new Size(300, 300);
            private readonly ObservableSet<SavedState> StateSet = new ObservableSet<SavedState>();
            public IObservableSet<SavedState> States => StateSet;
            public (ICodedTopElement root, ILambdaTerm term) Term { get; private set; }
            public SavedElements(SynchronizationContext syncContext)
            {
                SyncContext = syncContext;
            }
            private void PushCurrent()
            {
                // The field is cleared before posting, so each pending state is posted at most
                // once. The lambda captures the local copy, not the field.
                if(CurrentState != null)
                {
                    var currentState = CurrentState;
                    CurrentState = null;
                    // The add runs on the synchronization context, so observers of the set see
                    // changes there rather than on the recording thread.
                    SyncContext.Post((_) => StateSet.Add(currentState), null);
                }
            }
            public void Prepare(ICodedTopElement root, ILambdaTerm term)
            {
                CurrentState = null;
                // Clear runs directly on the caller's thread, while adds are posted to the
                // context.
                StateSet.Clear();
                this.Term = (root, term);
            }
            public void Complete()
            {
                PushCurrent();
            }
            public void Add(RecordedElement element, Bitmap screenshot)
            {
                // The term is taken from Term at the moment of the add, so a later Prepare does
                // not change states already made.
                CurrentState = new SavedState(element.State, screenshot, Term);
                PushCurrent();
            }
        }
        private static int CurrentId;
        public readonly int Id;
        public readonly IState State;
        public readonly Bitmap Screenshot;
        public readonly (ICodedTopElement root, ILambdaTerm term) TermInfo;
        public SavedState(IState state, Bitmap screenshot, (ICodedTopElement root, ILambdaTerm term) termInfo)
        {
            // Interlocked makes ids unique across threads; the first instance gets 1, and each new
            // one is one higher.
            Id = Interlocked.Increment(ref CurrentId);
            State = state;
            Screenshot = screenshot;
            TermInfo = termInfo;
        }
    }
}
