/*
 * Holds a project's browser, extraction, proxy and parallelism options, each of the 21 settings
 * backed by an IProperty<T> whose setter callback validates the new value, commits it through
 * SetAndNotify and then raises the class-wide PropertyChanged event. The CLR properties carry
 * System.ComponentModel attributes for display in a property grid. The same DefaultValue
 * attributes are read back through DefaultOf to seed the constructor and SetDefaultValues, so
 * every default has a single source. Assigning DefaultArgument also parses it into
 * DefaultArguments, which GetArgument consults after the user's command-line arguments. CopyFrom
 * and SetDefaultValues both go through the public setters, so they get the same validation and
 * events as single edits.
 */
namespace CefSharpScraper.Project
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing.Design;
    using System.Linq.Expressions;
    using System.Reflection;
    using CefSharpShared;
    using Utilities;

    public class ProjectSettings
    {
        /// <summary>
        /// The wrappers are public so callers can reach a setting's IProperty directly. They are
        /// readonly and created only in the constructor, so every property getter below depends on
        /// the constructor having run in full.
        /// </summary>
        public readonly IProperty<int> AutoWaitProperty;
        public readonly IProperty<int> GlobalTimeoutProperty;
        public readonly IProperty<int> ElementTimeoutProperty;
        public readonly IProperty<int> MaxRetriesProperty;
        public readonly IProperty<bool> BlockImagesProperty;
        public readonly IProperty<ImageHandling> ImageHandlingProperty;
        public readonly IProperty<bool> EnableProxiesProperty;
        public readonly IProperty<int> ProxyRotationIntervalProperty;
        public readonly IProperty<string> ProxyTestUrlProperty;
        public readonly IProperty<ProxyScope> ProxyScopeProperty;
        public readonly IProperty<PopupBehavior> PopupHandlingProperty;
        public readonly IProperty<bool> ClearCookiesProperty;
        public readonly IProperty<bool> AutoParallelProperty;
        public readonly IProperty<AutoParallelMode> AutoParallelModeProperty;
        public readonly IProperty<string> DefaultArgumentProperty;
        public readonly IProperty<bool> SynchronizeSizesProperty;
        public readonly IProperty<string> BrowsersSizeProperty;
        public readonly IProperty<bool> UseMainBrowserProperty;
        public readonly IProperty<int> MaxBrowsersProperty;
        public readonly IProperty<string> UserAgentProperty;
        public readonly IProperty<int> TypeTextDelayProperty;

        /// <summary>
        /// Plain EventHandler rather than INotifyPropertyChanged: it is raised with
        /// EventArgs.Empty, so a handler learns that some setting changed but not which one.
        /// </summary>
        public event EventHandler PropertyChanged;

        /// <summary>
        /// These DefaultValue literals are read by DefaultOf as the initial and reset values, and a
        /// PropertyGrid also compares against them. The literal's boxed type must match the
        /// property type exactly (an int 500 for an int property) because DefaultOf unboxes it with
        /// a direct cast.
        /// </summary>
        [DefaultValue(500)]
        [Category("Extraction")]
        [DisplayName("Auto Wait")]
        [Description("The time to wait after loading completes before performing any other actions, in milliseconds.")]
        public int AutoWait
        {
            // Both accessors only forward to the wrapper; the range check and the change event
            // live in the constructor callback, so AutoWait = -5 throws ArgumentException from
            // there.
            get => this.AutoWaitProperty.Value;
            set => this.AutoWaitProperty.Value = value;
        }

        [DefaultValue(0)]
        [Category("Extraction")]
        [DisplayName("Type Text Delay")]
        [Description("The delay between keystrokes when typing text.")]
        public int TypeTextDelay
        {
            get => this.TypeTextDelayProperty.Value;
            set => this.TypeTextDelayProperty.Value = value;
        }

        /// <summary>
        /// Zero is accepted here and a negative value is rejected by the callback; the unit is
        /// seconds, while AutoWait is in milliseconds.
        /// </summary>
        [DefaultValue(60)]
        [Category("Browser")]
        [DisplayName("Navigation Timeout")]
        [Description("The timeout for browser navigation in seconds.")]
        public int GlobalTimeout
        {
            get => this.GlobalTimeoutProperty.Value;
            set => this.GlobalTimeoutProperty.Value = value;
        }

        [DefaultValue(12)]
        [Category("Extraction")]
        [DisplayName("Element Timeout")]
        [Description("The time to wait for required elements to show up. It also behaves as a delay between page reloads.")]
        public int ElementTimeout
        {
            get => this.ElementTimeoutProperty.Value;
            set => this.ElementTimeoutProperty.Value = value;
        }

        /// <summary>
        /// Zero is accepted and -1 throws ArgumentException, the same rule as the other
        /// timeout-style ints.
        /// </summary>
        [DefaultValue(3)]
        [Category("Extraction")]
        [DisplayName("Max Retries")]
        [Description("The maximum number of times a page should reload when required elements are not found.")]
        public int MaxRetries
        {
            get => this.MaxRetriesProperty.Value;
            set => this.MaxRetriesProperty.Value = value;
        }

        /// <summary>
        /// Browsable(false) hides this and BlockImages from the grid, but both are still
        /// constructed, reset, copied and announced like every visible setting.
        /// </summary>
        [DefaultValue(false)]
        [Category("Browser")]
        [DisplayName("Synchronize Browser Sizes")]
        [Description("Whether to syncrhronize offscreen browser sizes to the main browser size.")]
        [Browsable(false)]
        public bool SynchronizeSizes
        {
            get => this.SynchronizeSizesProperty.Value;
            set => this.SynchronizeSizesProperty.Value = value;
        }

        /// <summary>
        /// The base TypeConverter cannot convert from string, so in a PropertyGrid this value is
        /// not typed as text and changes go through BrowserSizesEditor.
        /// </summary>
        [DefaultValue("Default")]
        [Category("Browser")]
        [DisplayName("Offscreen Browsers Size")]
        [Description("The size of the off-screen browsers.")]
        [Editor(typeof(BrowserSizesEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(TypeConverter))]
        public string BrowsersSize
        {
            get => this.BrowsersSizeProperty.Value;
            set => this.BrowsersSizeProperty.Value = value;
        }

        [DefaultValue(false)]
        [Category("Browser")]
        [DisplayName("Block Images")]
        [Description("Whether browsers should block images.")]
        [Browsable(false)]
        public bool BlockImages
        {
            get => this.BlockImagesProperty.Value;
            set => this.BlockImagesProperty.Value = value;
        }

        [DefaultValue(ImageHandling.Default)]
        [Category("Browser")]
        [DisplayName("Image Handling")]
        [Description("Default: load images. Intercept: load a local blank image instead. Block (not recommended): block image requests.")]
        public ImageHandling ImageHandling
        {
            get => this.ImageHandlingProperty.Value;
            set => this.ImageHandlingProperty.Value = value;
        }

        [DefaultValue(false)]
        [Category("Proxies")]
        [DisplayName("Enable Proxies")]
        [Description("Whether to enable proxies on the proxy list.")]
        public bool EnableProxies
        {
            get => this.EnableProxiesProperty.Value;
            set => this.EnableProxiesProperty.Value = value;
        }

        /// <summary>
        /// Unlike the timeout settings, its callback has no range check, so any int value different
        /// from the current one is committed and announced.
        /// </summary>
        [DefaultValue(300)]
        [Category("Proxies")]
        [DisplayName("Proxy Rotation Interval")]
        [Description("The number of seconds to wait between proxy rotations. Zero to disable proxy rotation.")]
        public int ProxyRotationInterval
        {
            get => this.ProxyRotationIntervalProperty.Value;
            set => this.ProxyRotationIntervalProperty.Value = value;
        }

        /// <summary>
        /// Null and empty strings are accepted as they are; the callback compares with string !=,
        /// which is ordinal, so a change in letter case alone counts as a change.
        /// </summary>
        [DefaultValue("example.com")]
        [Category("Proxies")]
        [DisplayName("Proxy Test URL")]
        [Description("Proxies that fail to load this URL won't be used. Leave this blank to skip proxy testing.")]
        public string ProxyTestUrl
        {
            get => this.ProxyTestUrlProperty.Value;
            set => this.ProxyTestUrlProperty.Value = value;
        }

        [DefaultValue(ProxyScope.BrowsersOnly)]
        [Category("Proxies")]
        [DisplayName("Proxy Scope")]
        [Description("Whether proxies should be used for browser requests only or for all requests.")]
        public ProxyScope ProxyScope
        {
            get => this.ProxyScopeProperty.Value;
            set => this.ProxyScopeProperty.Value = value;
        }

        [DefaultValue(PopupBehavior.Block)]
        [Category("Browser")]
        [DisplayName("Popup Handling")]
        [Description("The action to perform when a popup window is about to be created.")]
        public PopupBehavior PopupHandling
        {
            get => this.PopupHandlingProperty.Value;
            set => this.PopupHandlingProperty.Value = value;
        }

        [DefaultValue(false)]
        [Category("Browser")]
        [DisplayName("Clear Cookies on Load")]
        [Description("Whether to clear cookies whenever a page is loaded.")]
        public bool ClearCookies
        {
            get => this.ClearCookiesProperty.Value;
            set => this.ClearCookiesProperty.Value = value;
        }

        [DefaultValue(true)]
        [Category("Extraction")]
        [DisplayName("Auto Parallel")]
        [Description("Whether to automatically run parallel extraction.")]
        public bool AutoParallel
        {
            get => this.AutoParallelProperty.Value;
            set => this.AutoParallelProperty.Value = value;
        }

        [DefaultValue(AutoParallelMode.TopLevel)]
        [Category("Extraction")]
        [DisplayName("Auto Parallel Mode")]
        [Description("TopLevel: only direct descendants of the running global may run in parallel (recommended). All: all actions may run in parallel.")]
        public AutoParallelMode AutoParallelMode
        {
            get => this.AutoParallelModeProperty.Value;
            set => this.AutoParallelModeProperty.Value = value;
        }

        /// <summary>
        /// With the empty default, DefaultArguments stays null until a non-blank value is assigned
        /// and parsed.
        /// </summary>
        [DefaultValue("")]
        [Category("Global")]
        [DisplayName("Default Argument")]
        [Description("The command line argument to use when none is provided.")]
        public string DefaultArgument
        {
            get => this.DefaultArgumentProperty.Value;
            set => this.DefaultArgumentProperty.Value = value;
        }

        [DefaultValue(false)]
        [Category("Extraction")]
        [DisplayName("Use Main Browser")]
        [Description("Whether to start extractions on the main browser and current page. Parallel extractions will still use off-screen browsers.")]
        public bool UseMainBrowser
        {
            get => this.UseMainBrowserProperty.Value;
            set => this.UseMainBrowserProperty.Value = value;
        }

        /// <summary>
        /// The callback enforces a lower bound of one, not zero, and has no upper bound beyond
        /// int's range.
        /// </summary>
        [DefaultValue((256))]
        [Category("Extraction")]
        [DisplayName("Maximum Browsers")]
        [Description("The maximum number of browsers to use during extraction in this project.")]
        public int MaxBrowsers
        {
            get => this.MaxBrowsersProperty.Value;
            set => this.MaxBrowsersProperty.Value = value;
        }

        [DefaultValue("")]
        [Category("Browser")]
        [DisplayName("User Agent")]
        [Description("The browser's user agent, or blank to use the default user agent. Has priority over the Override Chrome Version global setting.")]
        public string UserAgent
        {
            get => this.UserAgentProperty.Value;
            set => this.UserAgentProperty.Value = value;
        }

        /// <summary>
        /// Assigned only inside the DefaultArgument callback; it is null when that argument is
        /// blank, unparsable or never set, which GetArgument checks before using it.
        /// </summary>
        [Browsable(false)]
        internal IReadOnlyDictionary<string, string> DefaultArguments { get; private set; }

        /// <summary>
        /// DefaultOf inspects each lambda's expression tree without compiling or running it, so
        /// calling it here, before the wrappers exist, never touches the unset getters. No callback
        /// reads another setting, so the order in which the wrappers are built does not matter.
        /// </summary>
        public ProjectSettings()
        {
            // Each callback has the same shape: return unless the value differs, validate if
            // needed, commit through SetAndNotify, then raise the class-wide event.
            this.GlobalTimeoutProperty = Utilities.Property.FromValue(
                DefaultOf<int>(s => s.GlobalTimeout),
                data =>
                {
                    // An equal value skips validation and raises nothing, so reassigning the
                    // current value is a no-op and bulk methods only announce settings that
                    // actually differ.
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        // The check runs before SetAndNotify, so a negative value throws before
                        // the wrapper is told to commit and before PropertyChanged is raised; zero
                        // passes.
                        if (data.DesiredValue < 0)
                            throw new ArgumentException("Value cannot be less than zero.");

                        // SetAndNotify runs first and the class-wide event second, so
                        // PropertyChanged handlers run after the wrapper's commit step for the new
                        // value.
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.ElementTimeoutProperty = Utilities.Property.FromValue(
                DefaultOf<int>(s => s.ElementTimeout),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        if (data.DesiredValue < 0)
                            throw new ArgumentException("Value cannot be less than zero.");

                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            // Same rule as GlobalTimeout: MaxRetries = 0 is committed, MaxRetries = -1 throws
            // ArgumentException.
            this.MaxRetriesProperty = Utilities.Property.FromValue(
                DefaultOf<int>(s => s.MaxRetries),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        if (data.DesiredValue < 0)
                            throw new ArgumentException("Value cannot be less than zero.");

                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.AutoWaitProperty = Utilities.Property.FromValue(
                DefaultOf<int>(s => s.AutoWait),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        if (data.DesiredValue < 0)
                            throw new ArgumentException("Value cannot be less than zero.");

                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            // From here on the callbacks have no validation, apart from the lower bound on
            // MaxBrowsers; any differing value is committed and announced.
            this.BlockImagesProperty = Utilities.Property.FromValue(
                DefaultOf<bool>(s => s.BlockImages),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.ImageHandlingProperty = Utilities.Property.FromValue(
                DefaultOf<ImageHandling>(s => s.ImageHandling),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.EnableProxiesProperty = Utilities.Property.FromValue(
                DefaultOf<bool>(s => s.EnableProxies),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.ProxyRotationIntervalProperty = Utilities.Property.FromValue(
                DefaultOf<int>(s => s.ProxyRotationInterval),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            // The default "example.com" comes from the attribute; an empty string is stored like
            // any other value.
            this.ProxyTestUrlProperty = Utilities.Property.FromValue(
                DefaultOf<string>(s => s.ProxyTestUrl),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.ProxyScopeProperty = Utilities.Property.FromValue(
                DefaultOf<ProxyScope>(s => s.ProxyScope),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.PopupHandlingProperty = Utilities.Property.FromValue(
                DefaultOf<PopupBehavior>(s => s.PopupHandling),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.ClearCookiesProperty = Utilities.Property.FromValue(
                DefaultOf<bool>(s => s.ClearCookies),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.AutoParallelProperty = Utilities.Property.FromValue(
                DefaultOf<bool>(s => s.AutoParallel),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.AutoParallelModeProperty = Utilities.Property.FromValue(
                DefaultOf<AutoParallelMode>(s => s.AutoParallelMode),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.SynchronizeSizesProperty = Utilities.Property.FromValue(
                DefaultOf<bool>(s => s.SynchronizeSizes),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.BrowsersSizeProperty = Utilities.Property.FromValue(
                DefaultOf<string>(s => s.BrowsersSize),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            // This is the only callback with a side effect beyond committing: it rebuilds the
            // parsed DefaultArguments from the new string.
            this.DefaultArgumentProperty = Utilities.Property.FromValue(
                DefaultOf<string>(s => s.DefaultArgument),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        // Cleared first so that a blank or unparsable new value cannot leave the
                        // dictionary from the previous value in place.
                        this.DefaultArguments = null;

                        var argument = data.DesiredValue;
                        // Whitespace-only text counts as blank, so "  " leaves DefaultArguments
                        // null while the text itself is still stored.
                        if (!string.IsNullOrWhiteSpace(argument))
                        {
                            // Any exception from parsing is caught and ignored, leaving
                            // DefaultArguments null; the string is still committed and announced
                            // below.
                            try
                            {
                                // The argument is parsed as a URL query string, so
                                // "page=2&mode=fast" becomes "?page=2&mode=fast" before it reaches
                                // UrlParams.GetParams.
                                var queryString = "?" + argument;
                                this.DefaultArguments = UrlParams.GetParams(queryString);
                            }
                            catch { }
                        }

                        // DefaultArguments is updated before SetAndNotify and the event, so a
                        // PropertyChanged handler that calls GetArgument already sees the parsed
                        // form matching the new string.
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.UseMainBrowserProperty = Utilities.Property.FromValue(
                DefaultOf<bool>(s => s.UseMainBrowser),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.MaxBrowsersProperty = Utilities.Property.FromValue(
                DefaultOf<int>(s => s.MaxBrowsers),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        // MaxBrowsers = 0 throws while 1 is accepted; the default of 256 passes
                        // this check.
                        if (data.DesiredValue < 1)
                            throw new ArgumentException("Value cannot be less than one.");

                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            this.UserAgentProperty = Utilities.Property.FromValue(
                DefaultOf<string>(s => s.UserAgent),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });

            // Like ProxyRotationInterval, this int has no range check, so a negative delay is
            // committed as given.
            this.TypeTextDelayProperty = Utilities.Property.FromValue(
                DefaultOf<int>(s => s.TypeTextDelay),
                data =>
                {
                    if (data.CurrentValue != data.DesiredValue)
                    {
                        data.SetAndNotify();
                        this.OnPropertyChanged();
                    }
                });
        }

        /// <summary>
        /// Raised once per setting that actually changed, so SetDefaultValues or CopyFrom can raise
        /// it anywhere from zero to 21 times in a row. The null-conditional call makes it a no-op
        /// when nothing is subscribed.
        /// </summary>
        protected void OnPropertyChanged() => this.PropertyChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Command-line values win over project defaults. If the user supplied page and
        /// DefaultArguments holds both page and limit, GetArgument("page") returns the user's
        /// value, GetArgument("limit") returns the project default, and a name found in neither
        /// returns null.
        /// </summary>
        public string GetArgument(string name)
        {
            // How names match, including case, depends on the comparers of the two dictionaries;
            // the name is passed through here unchanged.
            if (CmdArguments.UserArguments.TryGetValue(name, out var value))
            {
                return value;
            }
            else if ((this.DefaultArguments != null) && this.DefaultArguments.TryGetValue(name, out value))
            {
                // Reached only when DefaultArguments is non-null, which rules out a blank,
                // unparsable or never-set DefaultArgument.
                return value;
            }

            // An absent argument is reported as null rather than an empty string, so callers can
            // tell "not given" from "given empty".
            return null;
        }

        /// <summary>
        /// Resets every setting through its public setter. Each default passes its own callback's
        /// check, so this does not throw. Resetting DefaultArgument to "" also nulls
        /// DefaultArguments whenever the old value differed. A setting added to the class must be
        /// added here, in CopyFrom and in the constructor.
        /// </summary>
        public void SetDefaultValues()
        {
            this.AutoWait = DefaultOf<int>(s => s.AutoWait);
            this.GlobalTimeout = DefaultOf<int>(s => s.GlobalTimeout);
            this.ElementTimeout = DefaultOf<int>(s => s.ElementTimeout);
            this.MaxRetries = DefaultOf<int>(s => s.MaxRetries);
            this.BlockImages = DefaultOf<bool>(s => s.BlockImages);
            this.ImageHandling = DefaultOf<ImageHandling>(s => s.ImageHandling);
            this.EnableProxies = DefaultOf<bool>(s => s.EnableProxies);
            this.ProxyRotationInterval = DefaultOf<int>(s => s.ProxyRotationInterval);
            this.ProxyTestUrl = DefaultOf<string>(s => s.ProxyTestUrl);
            this.ProxyScope = DefaultOf<ProxyScope>(s => s.ProxyScope);
            this.PopupHandling = DefaultOf<PopupBehavior>(s => s.PopupHandling);
            this.ClearCookies = DefaultOf<bool>(s => s.ClearCookies);
            this.AutoParallel = DefaultOf<bool>(s => s.AutoParallel);
            this.AutoParallelMode = DefaultOf<AutoParallelMode>(s => s.AutoParallelMode);
            this.DefaultArgument = DefaultOf<string>(s => s.DefaultArgument);
            this.SynchronizeSizes = DefaultOf<bool>(s => s.SynchronizeSizes);
            this.BrowsersSize = DefaultOf<string>(s => s.BrowsersSize);
            this.UseMainBrowser = DefaultOf<bool>(s => s.UseMainBrowser);
            this.MaxBrowsers = DefaultOf<int>(s => s.MaxBrowsers);
            this.UserAgent = DefaultOf<string>(s => s.UserAgent);
            this.TypeTextDelay = DefaultOf<int>(s => s.TypeTextDelay);
        }

        /// <summary>
        /// Assigns each setting through its setter, so only differing values raise PropertyChanged,
        /// and copying an object onto itself changes nothing. A null source throws
        /// NullReferenceException on the first read, before anything is assigned.
        /// </summary>
        public void CopyFrom(ProjectSettings settings)
        {
            this.AutoWait = settings.AutoWait;
            this.GlobalTimeout = settings.GlobalTimeout;
            this.ElementTimeout = settings.ElementTimeout;
            this.MaxRetries = settings.MaxRetries;
            this.BlockImages = settings.BlockImages;
            this.ImageHandling = settings.ImageHandling;
            this.EnableProxies = settings.EnableProxies;
            this.ProxyRotationInterval = settings.ProxyRotationInterval;
            this.ProxyTestUrl = settings.ProxyTestUrl;
            this.ProxyScope = settings.ProxyScope;
            this.PopupHandling = settings.PopupHandling;
            this.ClearCookies = settings.ClearCookies;
            this.AutoParallel = settings.AutoParallel;
            this.AutoParallelMode = settings.AutoParallelMode;
            // DefaultArguments is not copied directly; assigning the string runs this object's
            // callback, which parses it again.
            this.DefaultArgument = settings.DefaultArgument;
            this.SynchronizeSizes = settings.SynchronizeSizes;
            this.BrowsersSize = settings.BrowsersSize;
            this.UseMainBrowser = settings.UseMainBrowser;
            this.MaxBrowsers = settings.MaxBrowsers;
            this.UserAgent = settings.UserAgent;
            this.TypeTextDelay = settings.TypeTextDelay;
        }

        /// <summary>
        /// Only the expression tree is used, so the lambda's body must be a plain member access
        /// such as s =&gt; s.AutoWait, whose Member is the AutoWait PropertyInfo.
        /// </summary>
        private static T DefaultOf<T>(Expression<Func<ProjectSettings, T>> memberAccessExpression)
        {
            // If the member has no DefaultValueAttribute, GetCustomAttribute returns null and
            // reading Value throws NullReferenceException. The (T) unbox needs the boxed type to
            // match exactly, so DefaultValue(ImageHandling.Default) works for an ImageHandling
            // property, while an int literal on a long property would throw InvalidCastException.
            return (T)((DefaultValueAttribute)((MemberExpression)memberAccessExpression.Body).Member.GetCustomAttribute(typeof(DefaultValueAttribute))).Value;
        }

        /// <summary>
        /// Folds two settings into one three-way value. AutoParallel false gives Off whatever the
        /// mode; true with TopLevel gives TopLevel; true with any other mode value gives All. The
        /// defaults (true, TopLevel) give TopLevel.
        /// </summary>
        public FullAutoParallelMode GetFullAutoParallelMode()
        {
            if (!this.AutoParallel)
                return FullAutoParallelMode.Off;
            else if (this.AutoParallelMode == AutoParallelMode.TopLevel)
                return FullAutoParallelMode.TopLevel;
            else
                return FullAutoParallelMode.All;
        }
    }
}
