// Stand-in for CefSharp and the maker's browser layer CefSharpShared (not available): the settings a
// browser runs with, and the plain stand-ins of the browser engine's start and versions, its
// off-screen browser and its custom schemes. Settings hold their values for real; no engine is
// started, and it has no versions.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using CefSharpShared.Info;
using CefSharpShared.Utils;
using Utilities;

namespace CefSharp
{
    /// <summary>The versions of the browser engine: this build has none.</summary>
    public static class Cef
    {
        private const string None = "none (this build has no browser engine)";
        public static string CefVersion => None;
        public static string CefSharpVersion => None;
        public static string ChromiumVersion => None;
    }
}

namespace CefSharp.OffScreen
{
    public class OnPaintEventArgs : EventArgs { }

    /// <summary>The engine's browser; with no engine its frames answer every script with a failure.</summary>
    public class ChromiumWebBrowser
    {
        private class Frame : IFrame
        {
            public Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl, TimeSpan? timeout = null) =>
                Task.FromResult(new JavascriptResponse { Success = false, Message = CefSharpShared.NoBrowserEngineException.Text });
        }

        public IFrame GetMainFrame() => new Frame();
    }
}

namespace CefSharpShared.Info
{
    /// <summary>What a browser writes to the log about loading pages.</summary>
    public class LoggingInfo
    {
        public bool LogLoadStart { get; set; }
        public bool LogLoadEnd { get; set; }
        public int LongRequestTime { get; set; }
    }
}

namespace CefSharpShared
{
    /// <summary>The log a browser writes to; none when it has no logger.</summary>
    public class LogInfo
    {
        public readonly IGlobalLogger Logger;
        public LogInfo(IGlobalLogger logger = null) { Logger = logger; }
    }

    /// <summary>Settings of a running browser; a value left unset is not changed when the settings are applied.</summary>
    public class BrowserRuntimeSettings
    {
        public string DownloadPath { get; set; }
        public string DynamicJs { get; set; }
        public IIndexable<UrlPattern> UrlBlockList { get; set; }
        public int? AutoWait { get; set; }
        public int? GlobalTimeout { get; set; }
        public int? ElementTimeout { get; set; }
        public PopupBehavior? PopupAction { get; set; }
        public bool? ClearCookies { get; set; }
        public ImageHandling? ImageHandling { get; set; }
        public string UserAgent { get; set; }
        public LogInfo LogInfo { get; set; }
        public LoggingInfo LoggingInfo { get; set; }
        public ProxyInfo Proxy { get; set; }
        public ProxySetting ProxySetting { get; set; }

        public BrowserRuntimeSettings Copy() => (BrowserRuntimeSettings)MemberwiseClone();

        public void Apply(BrowserRuntimeSettings other)
        {
            DownloadPath = other.DownloadPath ?? DownloadPath;
            DynamicJs = other.DynamicJs ?? DynamicJs;
            UrlBlockList = other.UrlBlockList ?? UrlBlockList;
            AutoWait = other.AutoWait ?? AutoWait;
            GlobalTimeout = other.GlobalTimeout ?? GlobalTimeout;
            ElementTimeout = other.ElementTimeout ?? ElementTimeout;
            PopupAction = other.PopupAction ?? PopupAction;
            ClearCookies = other.ClearCookies ?? ClearCookies;
            ImageHandling = other.ImageHandling ?? ImageHandling;
            UserAgent = other.UserAgent ?? UserAgent;
            LogInfo = other.LogInfo ?? LogInfo;
            LoggingInfo = other.LoggingInfo ?? LoggingInfo;
            Proxy = other.Proxy ?? Proxy;
            ProxySetting = other.ProxySetting ?? ProxySetting;
        }
    }

    /// <summary>How the browser engine is started.</summary>
    public class InitCefSettings
    {
        public readonly bool Offscreen;
        public readonly int BrowserCreationDelay;
        public string OverrideChromeVersion { get; set; }
        public bool SplitCache { get; set; }
        public bool Incognito { get; set; }
        public InitCefSettings(bool offscreen, int browserCreationDelay) { Offscreen = offscreen; BrowserCreationDelay = browserCreationDelay; }
    }

    /// <summary>How a browser is made.</summary>
    public class ScrapingBrowserSettings
    {
        public bool IgnoreCertificateErrors { get; set; }
        public bool Unfrozen { get; set; }
        public Dictionary<string, object> JsObjects { get; set; }
    }

    /// <summary>A screenshot of a page.</summary>
    public class Screenshot
    {
        public readonly Bitmap Bitmap;
        public Screenshot(Bitmap bitmap) { Bitmap = bitmap; }
    }

    /// <summary>What browsers share: with no engine, nothing.</summary>
    public class DummyBrowserContext
    {
        public static readonly DummyBrowserContext Instance = new DummyBrowserContext();
        private DummyBrowserContext() { }
    }

    /// <summary>A browser drawn off screen; with no engine it loads no pages.</summary>
    public class OffscreenBrowser
    {
        public ScrapingBrowser ScrapingBrowser { get; } = new ScrapingBrowser(true);
        public CefSharp.OffScreen.ChromiumWebBrowser ChromeBrowser { get; } = new CefSharp.OffScreen.ChromiumWebBrowser();
        public OffscreenBrowser(DummyBrowserContext context) { }
    }

    /// <summary>The folders that pages of the custom scheme are served from, by name.</summary>
    public static class SchemeHandlerFactory
    {
        public static readonly Dictionary<string, string> CustomPaths = new Dictionary<string, string>();
        public static void RegisterCustomPath(string name, string folder) => CustomPaths[name] = folder;
    }

    /// <summary>The proxies the user has set up, kept in a file of the user's application data.</summary>
    public class ProxySettings
    {
        private static string FilePath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CefSharpScraper", "ProxySettings.xml");
        private static ProxySettings _Current;
        public static ProxySettings Current => _Current ?? (_Current = System.IO.File.Exists(FilePath) ? SafeXmlSerializer.Deserialize<ProxySettings>(FilePath) : new ProxySettings());
        public List<ProxyInfo> Proxies { get; set; } = new List<ProxyInfo>();

        public void Save()
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            SafeXmlSerializer.Serialize(this, FilePath);
        }
    }
}
