// Stand-in for the maker's browser layer CefSharpShared and CefSharpServer (not available): the
// plain data types of browsers, proxies and downloads. They hold their values for real; nothing here
// drives a browser.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Utilities;

namespace CefSharpShared
{
    /// <summary>What a browser does with images.</summary>
    public enum ImageHandling { Default, Nothing, Block, BlockAndExtract, Intercept }

    /// <summary>What a browser does with pop-up windows.</summary>
    public enum PopupBehavior { Block, Ignore, OpenInSameBrowser }

    /// <summary>Which requests go through the proxies.</summary>
    public enum ProxyScope { BrowsersOnly, All }

    /// <summary>A proxy: its address and port, and the user and password it asks for.</summary>
    public class ProxyInfo
    {
        public string Address { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        public static ProxyInfo Parse(string address, string port, string user, string password) =>
            new ProxyInfo { Address = address, Port = int.Parse(port), User = string.IsNullOrEmpty(user) ? null : user, Password = string.IsNullOrEmpty(password) ? null : password };

        public IWebProxy ToWebProxy() => new WebProxy(Address, Port) { Credentials = User == null ? null : new NetworkCredential(User, Password) };

        public override string ToString() => (User == null ? "" : User + "@") + Address + ":" + Port;
    }

    /// <summary>The proxy a browser uses, or none.</summary>
    public class ProxySetting
    {
        public readonly ProxyInfo ProxyInfo;
        public ProxySetting(ProxyInfo proxyInfo) { ProxyInfo = proxyInfo; }
    }

    /// <summary>A project's proxy settings, as the proxy manager reads them.</summary>
    public class ProxyProjectSettings
    {
        public readonly IPropertySource<bool> Enabled;
        public readonly IPropertySource<ProxyScope> Scope;
        public readonly IPropertySource<int> RotationInterval;
        public readonly IPropertySource<string> TestUrl;
        public ProxyProjectSettings(IPropertySource<bool> enabled, IPropertySource<ProxyScope> scope, IPropertySource<int> rotationInterval, IPropertySource<string> testUrl)
        {
            Enabled = enabled;
            Scope = scope;
            RotationInterval = rotationInterval;
            TestUrl = testUrl;
        }
    }

    /// <summary>Hands out the configured proxies in turn.</summary>
    public class ProxyManager
    {
        public class ProxyState
        {
            public readonly ProxyInfo ProxyInfo;
            public ProxyState(ProxyInfo proxyInfo) { ProxyInfo = proxyInfo; }
        }

        public static ProxyManager Instance { get; private set; } = new ProxyManager(false);

        public readonly bool SplitCache;
        private int Next;
        private ProxyProjectSettings _ProjectSettings;
        private IDisposable EnabledSubscription;
        public IGlobalLogger Log { get; set; }

        /// <summary>
        /// The open project's proxy settings. While Enable Proxies is on, the browsers are on a proxy
        /// of the list, otherwise on none; opening or closing a project or turning the setting on or
        /// off moves them, once the caller has finished setting the manager up.
        /// </summary>
        public ProxyProjectSettings ProjectSettings
        {
            get => _ProjectSettings;
            set
            {
                EnabledSubscription?.Dispose();
                _ProjectSettings = value;
                EnabledSubscription = value?.Enabled.Subscribe(_ => RotateLater());
                if (value != null ? value.Enabled.Value : Current != null) RotateLater();
            }
        }

        public IImmutableList<ProxyInfo> Proxies { get; set; } = ImmutableList<ProxyInfo>.Empty;
        public Func<int, ProxyInfo, Task> SetBrowsersProxy { get; set; }
        public ProxyInfo Current { get; private set; }

        private ProxyManager(bool splitCache) { SplitCache = splitCache; }

        public static ProxyManager Initialize(bool splitCache) => Instance = new ProxyManager(splitCache);

        private bool Enabled => ProjectSettings?.Enabled.Value ?? false;

        /// <summary>Moves every browser to the next proxy; with none configured or enabled, to no proxy.</summary>
        public async Task<ProxyState> RotateProxy(CancellationToken ct)
        {
            var proxies = Proxies ?? ImmutableList<ProxyInfo>.Empty;
            Current = Enabled && proxies.Count > 0 ? proxies[Interlocked.Increment(ref Next) % proxies.Count] : null;
            Log?.GlobalLog(LogType.Info, "Proxy", Current == null ? "Browsers use no proxy." : "Browsers use the proxy " + Current + ".");
            if (SetBrowsersProxy != null) await SetBrowsersProxy(-1, Current);
            return new ProxyState(Current);
        }

        private async void RotateLater()
        {
            await Task.Yield();
            try { await RotateProxy(CancellationToken.None); }
            catch (Exception ex) { Log?.GlobalLog(LogType.Error, "Proxy", ex.Message); }
        }

        /// <summary>The proxy for requests made outside the browsers: the current one when the scope takes them in.</summary>
        public IWebProxy GetNonBrowserProxy(IReadOnlyBrowser browser) =>
            Enabled && Current != null && ProjectSettings?.Scope.Value == ProxyScope.All ? Current.ToWebProxy() : null;
    }

    /// <summary>The log of the proxy server that sits between the browsers and their proxies.</summary>
    public static class ProxyServer
    {
        public static Action<string> Log { get; set; }
    }
}

namespace CefSharpShared.Utils
{
    /// <summary>A URL pattern of a block list; * stands for any text.</summary>
    public class UrlPattern
    {
        public readonly string Pattern;
        private readonly System.Text.RegularExpressions.Regex Regex;

        public UrlPattern(string pattern)
        {
            Pattern = pattern;
            Regex = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public bool Matches(string url) => Regex.IsMatch(url);

        /// <summary>One pattern a line; blank lines are skipped.</summary>
        public static ICountable<UrlPattern> Parse(string text) =>
            (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => new UrlPattern(l)).ToCountable();

        /// <summary>As Parse, but text that is not a block list gives an empty one.</summary>
        public static ICountable<UrlPattern> SafeParse(string text)
        {
            try { return Parse(text); }
            catch (ArgumentException) { return Countable.Empty<UrlPattern>(); }
        }

        public static string Lines(IEnumerable<UrlPattern> patterns) => string.Join(Environment.NewLine, patterns.Select(p => p.Pattern));

        public override string ToString() => Pattern;
    }
}

namespace CefSharpShared.Crawling.CommonCrawl
{
    /// <summary>One entry of a crawl archive index.</summary>
    public class CommonCrawlResult
    {
        public string Digest { get; set; }
        public string FileName { get; set; }
        public double Length { get; set; }
        public string Mime { get; set; }
        public string MimeDetected { get; set; }
        public double Offset { get; set; }
        public string Status { get; set; }
        public string Timestamp { get; set; }
        public string Url { get; set; }
        public string UrlKey { get; set; }
        public string CrawlUrl { get; set; }
    }

    /// <summary>Asks a crawl archive index (JSON lines) for the entries a query names; the query is the index URL.</summary>
    public static class CommonCrawlRequest
    {
        public static async Task<List<CommonCrawlResult>> GetResults(string query)
        {
            using (var client = new HttpClient())
            {
                var text = await client.GetStringAsync(query);
                return text.Split('\n').Where(l => l.Trim().Length > 0).Select(line =>
                {
                    var o = JObject.Parse(line);
                    string S(string name) => (string)o[name];
                    double N(string name) => double.TryParse(S(name), out var n) ? n : 0;
                    return new CommonCrawlResult
                    {
                        Digest = S("digest"), FileName = S("filename"), Length = N("length"), Mime = S("mime"), MimeDetected = S("mime-detected"),
                        Offset = N("offset"), Status = S("status"), Timestamp = S("timestamp"), Url = S("url"), UrlKey = S("urlkey"), CrawlUrl = query,
                    };
                }).ToList();
            }
        }
    }
}

namespace CefSharpServer
{
    public static class Downloader
    {
        /// <summary>Creates the file in the folder; without overwrite, a taken name gets a number.</summary>
        public static FileStream CreateTargetFile(string folder, bool overwrite, string fileName)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, fileName);
            if (!overwrite) path = FileUtils.NextAvailableFilename(path);
            return new FileStream(path, FileMode.Create, FileAccess.Write);
        }
    }
}

namespace CefSharpShared.Net
{
    /// <summary>A plain HTTP request, outside the browsers.</summary>
    public class HttpRequest
    {
        public int StatusCode { get; private set; }
        public string BodyText { get; private set; }

        /// <summary>Gets the URL, or posts the data to it when there is data; the body is read as text.</summary>
        public static HttpRequest WebRequest(string url, string postData, int timeout, bool allowAutoRedirect, IWebProxy proxy)
        {
            var request = (HttpWebRequest)System.Net.WebRequest.Create(url);
            request.Timeout = timeout;
            request.AllowAutoRedirect = allowAutoRedirect;
            if (proxy != null) request.Proxy = proxy;
            if (postData != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                using (var writer = new StreamWriter(request.GetRequestStream())) writer.Write(postData);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return new HttpRequest { StatusCode = (int)response.StatusCode, BodyText = reader.ReadToEnd() };
        }
    }
}
