/*
 * Runs test methods on a test object through reflection. Every method gets the same argument
 * array, and one line per result is appended to browser_tests_log.txt on the desktop. RunAllTests
 * picks the public instance methods declared on the object's own type that carry TestMethod,
 * awaits them one at a time, and ends with a summary line. A failing test is logged and counted
 * without stopping the run. Tester.Create lets the type argument be inferred.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace CefSharpScraper.Tests
{
    public class Tester<T>
    {
        /// <summary>
        /// DeclaredOnly keeps inherited members such as ToString out of both lookups.
        /// </summary>
        const BindingFlags TestMethodFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        public T TestObject { get; }

        public Tester(T testObject)
        {
            TestObject = testObject;
        }

        public void Log(string msg)
        {
            // The desktop path is resolved on every call, and AppendAllText creates the file if it
            // does not exist.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "browser_tests_log.txt");
            File.AppendAllText(path, msg + Environment.NewLine);
        }

        /// <summary>
        /// Task-returning methods are awaited so that asynchronous failures are caught here. Any
        /// other non-void return type, including Task&lt;T&gt;, is logged as a failure. An
        /// exception thrown by a void method arrives wrapped in a TargetInvocationException, so the
        /// logged message is that wrapper's text.
        /// </summary>
        async Task<bool> RunTest(MethodInfo method, object[] arguments)
        {
            try
            {
                if (method.ReturnType == typeof(Task))
                {
                    await (Task)method.Invoke(TestObject, arguments);
                }
                else if (method.ReturnType == typeof(void))
                {
                    method.Invoke(TestObject, arguments);
                }
                else
                {
                    throw new Exception($"Invalid test method return type: {method.ReturnType}.");
                }

                Log($"OK {method.Name}.");
                return true;
            }
            catch (Exception ex)
            {
                Log($"Failed {method.Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Looks a single test up by name without checking for TestMethod. An unknown or non-public
        /// name throws ArgumentException instead of being logged, and GetMethod throws
        /// AmbiguousMatchException when overloads share the name.
        /// </summary>
        public async Task<bool> RunTest(string methodName, params object[] arguments)
        {
            var method = TestObject.GetType().GetMethod(methodName, TestMethodFlags);

            if (method == null) throw new ArgumentException("Method not found.", nameof(methodName));

            return await RunTest(method, arguments);
        }

        public async Task RunAllTests(params object[] arguments)
        {
            var methods = TestObject.GetType().GetMethods(TestMethodFlags)
                .Where(m => m.CustomAttributes.Any(a => a.AttributeType == typeof(TestMethodAttribute)))
                .ToList();

            bool hasErrors = false;

            Log("-------------- TESTS STARTING ---------------");

            foreach (var method in methods)
            {
                // Tests are awaited one after another, so tests that share a browser never
                // overlap.
                if (!(await RunTest(method, arguments))) hasErrors = true;
            }

            if (hasErrors)
            {
                Log("--------------- SOME TESTS FAILED ----------------");
            }
            else
            {
                Log("--------------- ALL TESTS PASSED ----------------");
            }
        }
    }

    public static class Tester
    {
        public static Tester<T> Create<T>(T testObject)
        {
            return new Tester<T>(testObject);
        }
    }
}
