/*
 * Collects the program's startup settings from one of three sources: a plain argument list, a
 * parent process reached over a named pipe, or a file path or link whose query string carries
 * parameters. Initialize picks the source from the first argument. Each path fills FileName,
 * Extension, WorkingDirectory or Verb, plus two shared dictionaries: one for keys starting with
 * "--" and one for all other keys. Each static CmdArgument reads the built-in dictionary lazily on
 * first access and keeps that value, so the dictionaries must be filled before any Value is read.
 * Setup errors are not thrown but stored in ParseError.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;

namespace CefSharpScraper
{
    public static class CmdArguments
    {
        /// <summary>
        /// Typed handle on one built-in switch. The raw string is looked up under Key in
        /// BuiltInArguments and converted with the supplied parser or, if none is given, with
        /// Convert.ChangeType.
        /// </summary>
        public class CmdArgument<T>
        {
            public readonly string Key;
            public readonly T Default;
            bool Cached = false;
            T Cache;

            public T Value
            {
                get
                {
                    // The first read fixes the value for the rest of the run, and later writes to
                    // BuiltInArguments are ignored. Reading a Value before initialization has
                    // stored its key therefore locks in Default.
                    if (!Cached)
                    {
                        Cache = GetValue();
                        Cached = true;
                    }
                    return Cache;
                }
            }

            T GetValue()
            {
                T ret;
                // A missing key gives Default, and so does a value the parser rejects. For
                // example, "--browsers=abc" makes Browsers fall back to 0 instead of throwing.
                if (BuiltInArguments.ContainsKey(Key))
                {
                    try
                    {
                        ret = _GetValue(BuiltInArguments[Key]);
                    }
                    catch
                    {
                        ret = Default;
                    }
                }
                else
                {
                    return Default;
                }

                return ret;
            }

            Func<string, T> _GetValue;

            /// <summary>
            /// For bool this goes through bool parsing, which ignores case and accepts the "true"
            /// that ParseArgument stores for a bare switch.
            /// </summary>
            static X DefaultParse<X>(string code) => (X)Convert.ChangeType(code, typeof(X));

            public CmdArgument(string key, T _default = default(T), Func<string, T> getValue = null)
            {
                Key = key;
                Default = _default;
                _GetValue = getValue ?? DefaultParse<T>;
            }

            public override string ToString()
            {
                return Value.ToString();
            }
        }

        /// <summary>
        /// Set when the start target has the extension hss; for a link it is set only when the link
        /// has a query string. AutoRun combines it with the --edit switch.
        /// </summary>
        static bool RunIfNoEdit = false;

        /// <summary>
        /// Relative values are resolved against WorkingDirectory, or Globals.ProjectsFolder when
        /// that is null, at the moment of first access. Rooted paths pass through unchanged, and
        /// Default is returned without resolving. For example, "--proxies=list.txt" with working
        /// directory C:\work gives C:\work\list.txt.
        /// </summary>
        public static CmdArgument<string> PathArgument(string key, string _default = null)
        {
            return new CmdArgument<string>
            (
                key: key,
                _default: _default,
                getValue: relative =>
                {
                    var cwd = WorkingDirectory ?? Globals.ProjectsFolder;
                    return Path.IsPathRooted(relative) ? relative : Path.Combine(cwd, relative);
                }
            );
        }

        /// <summary>
        /// Keys starting with "--" go here and feed the CmdArgument fields. Every other key goes to
        /// _UserArguments, exposed read-only through UserArguments. A repeated key keeps the last
        /// value written.
        /// </summary>
        static readonly Dictionary<string, string> BuiltInArguments = new Dictionary<string, string>();
        static readonly Dictionary<string, string> _UserArguments = new Dictionary<string, string>();

        public static readonly CmdArgument<int> ServiceId =
            new CmdArgument<int>("--service-id", 0, str => int.Parse(str));

        public static readonly CmdArgument<LogSeverity>
            LogSeverity = new CmdArgument<LogSeverity>("--log-severity", CefSharpScraper.LogSeverity.Info, str => (CefSharpScraper.LogSeverity)Enum.Parse(typeof(CefSharpScraper.LogSeverity), str, true));

        public static readonly CmdArgument<string>
            Global = new CmdArgument<string>("--global", "Main");

        public static readonly CmdArgument<bool>
            Incognito = new CmdArgument<bool>("--incognito"),
            SplitCache = new CmdArgument<bool>("--split-cache");

        public static readonly CmdArgument<string>
            Proxies = PathArgument("--proxies"),
            Proxy = new CmdArgument<string>("--proxy");

        public static readonly CmdArgument<int>
            Browsers = new CmdArgument<int>("--browsers", 0);


        public static readonly CmdArgument<bool>
            OpenUnsafeProject = new CmdArgument<bool>("--open-unsafe-project");

        public static readonly CmdArgument<bool>
            Edit = new CmdArgument<bool>("--edit"), Hidden = new CmdArgument<bool>("--hidden");

        /// <summary>
        /// Nullable so that an absent switch gives null instead of false. A present value that does
        /// not parse as a bool also falls back to null.
        /// </summary>
        public static readonly CmdArgument<bool?>
            RegisterNewtonsoftLicense = new CmdArgument<bool?>("--register-newtonsoft-license", null, str => str == null ? (bool?)null : bool.Parse(str));

        public static readonly CmdArgument<bool> UnsafeHeaderParsing = new CmdArgument<bool>("--unsafe-header-parsing");

        public static string WorkingDirectory { get; private set; }

        public static Exception ParseError { get; private set; }

        /// <summary>
        /// Reading this also fixes Edit's cached value.
        /// </summary>
        public static bool AutoRun => RunIfNoEdit && !Edit.Value;

        public static string FileName { get; private set; }
        public static string Extension { get; private set; }
        public static string Verb { get; private set; }

        public static IParentService ParentService { get; private set; }

        /// <summary>
        /// The key is letters, digits and hyphens, and the first '=' ends it. The greedy value may
        /// be empty or hold more '=' signs, so "--proxy=a=b" gives key "--proxy" and value "a=b".
        /// </summary>
        static readonly Regex PropRegex = new Regex(@"^([-a-z0-9]+)=(.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        static (string key, string value) ParseArgument(string arg)
        {
            var match = PropRegex.Match(arg);
            // Anything not in key=value form becomes a flag with value "true". For example,
            // "--hidden" gives ("--hidden", "true"), and "--proxy:x" gives key "--proxy:x" with
            // "true".
            return match.Success
                ? (match.Groups[1].ToString(), match.Groups[2].ToString())
                : (arg, "true");
        }

        public static IReadOnlyDictionary<string, string> UserArguments => _UserArguments;

        /// <summary>
        /// The first entry is either a verb or a project file, and every later entry is a key or
        /// key=value pair. Any failure, including an empty list, is kept in ParseError and stops
        /// processing of the remaining entries.
        /// </summary>
        public static void InitializeCommands(string[] args, string workingDirectory)
        {
            WorkingDirectory = workingDirectory;

            try
            {
                if (args.Length == 0) throw new Exception("A project name or verb must be provided. Type \"hsc --help\" for usage.");

                if (args[0].StartsWith("--"))
                {
                    Verb = args[0];
                }
                else
                {
                    // A name with an extension is a file relative to workingDirectory;
                    // Path.Combine keeps it as is when already rooted. A bare name is resolved by
                    // UrlParams.GetFullFileName.
                    FileName = Path.HasExtension(args[0])
                        ? Path.Combine(workingDirectory, args[0])
                        : UrlParams.GetFullFileName(args[0]);
                    Extension = GetExtension(FileName);
                    RunIfNoEdit = Extension == "hss";
                }


                foreach (var (key, value) in args.Skip(1).Select(ParseArgument))
                {
                    (key.StartsWith("--") ? BuiltInArguments : _UserArguments)[key] = value;
                }

            }
            catch (Exception e)
            {
                ParseError = e;
            }

        }

        static void InitializeFromParentService(string serviceId) => InitializeFromParentService(new ParentServiceProxy(serviceId));

        /// <summary>
        /// The parent that started the program gives the arguments and the working directory.
        /// </summary>
        internal static void InitializeFromParentService(IParentService parentService)
        {
            // The parent receives this process id and replies with the argument list and working
            // directory, which are then parsed exactly like a typed command line.
            ParentService = parentService;
            var (args, workingDirectory) = ParentService.Initialize(System.Diagnostics.Process.GetCurrentProcess().Id);
            InitializeCommands(args, workingDirectory);
        }

        /// <summary>
        /// Entry point. A value starting with ":" is a service id for a parent process, which then
        /// supplies the real arguments and working directory over a pipe. A value starting with
        /// "--" is a verb. Any other value is treated as a file path or link.
        /// </summary>
        public static void Initialize(string[] args)
        {

            try
            {
                // Precedence in GetArgument is ExplicitArgument.Value, then args[0], then the
                // first activation-data entry.
                var arg = GetArgument(args);
                if (!string.IsNullOrWhiteSpace(arg))
                {
                    if (arg.StartsWith(":"))
                    {
                        InitializeFromParentService(arg.Substring(1));
                    }
                    else if (arg.StartsWith("--"))
                    {
                        // Only this branch parses the whole args array. The file-path branch below
                        // uses just the single chosen value and ignores the other args.
                        InitializeCommands(args, Environment.CurrentDirectory);
                    }
                    else
                    {
                        FileName = UrlParams.GetFullFileName(arg);
                        Extension = GetExtension(FileName);
                        // The working directory becomes the project's folder, so path arguments
                        // given in the link resolve next to the project file.
                        WorkingDirectory = FileName != null ? Path.GetDirectoryName(FileName) : null;
                        if (Extension == "hss")
                        {
                            // A link without '?' opens the project without running it.
                            RunIfNoEdit = arg.IndexOf('?') != -1;

                            // Query parameters follow the same split as command-line switches:
                            // "--" keys are built-in and the rest are user parameters. A link
                            // cannot turn on the unsafe switches.
                            var ps = UrlParams.GetParams(arg);

                            // A key that matches a built-in switch overwrites it, just as a
                            // repeated command-line switch would.
                            foreach (var k in ps.Keys.Where(k => k.StartsWith("--") && k != OpenUnsafeProject.Key && k != UnsafeHeaderParsing.Key))
                            {
                                BuiltInArguments[k] = ps[k];
                            }
                            foreach (var k in ps.Keys.Where(k => !k.StartsWith("--")))
                            {
                                _UserArguments[k] = ps[k];
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ParseError = e;
            }
        }

        static string GetExtension(string fileName)
        {
            try
            {
                var ext = Path.GetExtension(fileName);
                // Returns the extension without its dot, trimmed and lower-case, so "Demo.HSS"
                // gives "hss". No extension or an invalid path gives null.
                if (!string.IsNullOrWhiteSpace(ext)) return ext.Trim().Substring(1).Trim().ToLowerInvariant();
            }
            catch
            {

            }
            return null;
        }

        static string[] GetCommandLineArgs()
        {
            try
            {
                return Environment.GetCommandLineArgs();
            }
            catch
            {
                return null;
            }
        }

        static string GetArgument(string[] args)
        {
            if (ExplicitArgument.Value != null) return ExplicitArgument.Value;
            if (args.Length != 0 && !string.IsNullOrWhiteSpace(args[0])) return args[0];
            var activationArguments = AppDomain.CurrentDomain?.SetupInformation?.ActivationArguments?.ActivationData;
            // A null array passes the length check, but then the null-conditional indexer yields
            // null, so it falls through. An empty array fails the length check.
            if (activationArguments?.Length != 0 && !string.IsNullOrEmpty(activationArguments?[0])) return activationArguments[0];

            return null;
        }
    }

    /// <summary>
    /// When non-null, this value overrides both args and activation data as the start argument.
    /// </summary>
    public static class ExplicitArgument
    {
        public static string Value { get; set; }
    }

    public class ParentServiceProxy : IParentService
    {
        public ParentServiceProxy(string serviceId)
        {
            // Each service id maps to its own named-pipe endpoint on the local machine.
            var address = $"net.pipe://localhost/helium/{serviceId}/parent";

            // The receive limit is raised to the maximum so that large replies are not rejected by
            // the binding's smaller default.
            var factory = new ChannelFactory<IParentService>(
                new NetNamedPipeBinding() { MaxReceivedMessageSize = int.MaxValue },
                new EndpointAddress(address));

            Channel = factory.CreateChannel();
        }

        readonly IParentService Channel;

        public (string[] args, string workingDirectory) Initialize(int processId)
        {
            // Not wrapped, so a communication failure here propagates through
            // InitializeFromParentService into Initialize's catch and ends up in ParseError.
            return Channel.Initialize(processId);
        }

        public void Log(string message, LogSeverity severity)
        {
            // Only CommunicationException is caught, so a broken pipe does not stop the caller.
            // Other exception types still propagate.
            try
            {
                Channel.Log(message, severity);
            }
            catch (CommunicationException)
            {
                _ = CmdArguments.Edit.Value;
            }
        }

        public void TrySetResult(GlobalResultStatus status, string result)
        {
            try
            {
                // Same handling as Log: pipe failures are absorbed and other exceptions propagate.
                Channel.TrySetResult(status, result);
            }
            catch (CommunicationException)
            {
                _ = CmdArguments.Edit.Value;
            }
        }
    }
}
