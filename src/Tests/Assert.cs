/*
 * Assertion helpers for the browser tests. Each failed check throws a plain Exception, and Tester
 * catches it and logs its message as the failure reason.
 */
using CefSharpShared  ;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace CefSharpScraper.Tests
{
    public static class Assert
    {
        public static void IsTrue(bool condition)
        {
            if (!condition) throw new Exception("Condition failed.");
        }

        public static void AreEqual<T>(T expected, T actual)
        {
            if (!object.Equals(expected, actual)) throw new Exception($"Equality failed. Expected: '{expected}'. Actual: '{actual}'.");
        }

        /// <summary>
        /// Checks that the script succeeded before comparing. The raw result is converted to T
        /// first, so a JavaScript number returned as a double 20.0 becomes int 20 and matches an
        /// expected 20.
        /// </summary>
        public static void ScriptResult<T>(T expected, JavaScriptResult result)
        {
            if (!result.Success) throw new Exception("Script did not succeed. " + result.Message);

            var actual = Convert.ChangeType(result.Result, typeof(T));

            if (!object.Equals(expected, actual))
            {
                throw new Exception($"Script equality failed. Expected: '{expected}'. Actual: '{actual}'.");
            }
        }

        /// <summary>
        /// A null bound is not checked. Bounds are milliseconds, compared with the whole elapsed
        /// milliseconds after the task completes, so a task that throws skips both checks and
        /// passes its exception on.
        /// </summary>
        public static async Task RunTime(double? min, double? max, Func<Task> task)
        {
            var sw = new Stopwatch();
            sw.Start();

            await task();

            sw.Stop();

            if (min.HasValue && sw.ElapsedMilliseconds < min.Value) throw new Exception("Run-time too short.");
            if (max.HasValue && sw.ElapsedMilliseconds > max.Value) throw new Exception("Run-time too long.");
        }
    }
}
