// Stand-in for the maker's browser layer CefSharpShared (not available): progress reporting of long
// operations.
using System;

namespace CefSharpShared
{
    public interface ITotalProgressOperation
    {
        void Increment();
    }

    public interface IProgressOperation : IDisposable
    {
        /// <summary>Counts steps toward the given total.</summary>
        ITotalProgressOperation AsTotal(long total);
    }

    /// <summary>Reports the fraction done to a handler.</summary>
    public class ProgressOperation : IProgressOperation
    {
        public static readonly IProgressOperation None = new ProgressOperation(null);
        private readonly Action<double> Report;
        private Action OnDispose;
        public ProgressOperation(Action<double> report, Action onDispose = null) { Report = report; OnDispose = onDispose; }

        public ITotalProgressOperation AsTotal(long total) => new Total(this, total);
        public void Dispose() => System.Threading.Interlocked.Exchange(ref OnDispose, null)?.Invoke();

        private class Total : ITotalProgressOperation
        {
            private readonly ProgressOperation Parent;
            private readonly long Count;
            private long Done;
            public Total(ProgressOperation parent, long count) { Parent = parent; Count = count; }
            public void Increment()
            {
                var done = System.Threading.Interlocked.Increment(ref Done);
                if (Count > 0) Parent.Report?.Invoke((double)done / Count);
            }
        }
    }
}
