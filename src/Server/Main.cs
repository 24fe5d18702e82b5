/*
 * Starts a node: it loads the project named on the command line, builds a pool of offscreen
 * recording browsers configured from project and user settings, and connects the proxy manager to
 * them. It then hosts the resulting HeliumNodeService over a named pipe. Run keeps the host open
 * by waiting on a named event tied to the service id, or indefinitely when no such event exists.
 * After that it cancels the global token and waits briefly before closing the host.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Net.Cache;
using System.Runtime.ExceptionServices;
using CefSharpServer;
using CefSharpShared;
using CefSharpShared.States;
using CefSharpScraper.Lambda;
using CefSharpScraper.Library;
using CefSharpScraper.Project;
using CefSharpScraper.TextManipulation;

using CefSharpShared.Info;
using HeliumExtensionsCore.Service;
using Newtonsoft.Json;
using System.Linq;
using Utilities;
using System.Collections.Immutable;
using LambdaGUI.Lambda;
using System.IO.Pipes;

namespace CefSharpScraper.Server
{
	public static class Main
	{
		/// <summary>
		/// All recorders are created concurrently and numbered from 1, which leaves index 0 to the
		/// service's own main browser.
		/// </summary>
		private static async Task<ICountable<FullRecordingBrowser>> CreateRecorders(ICountable<OffscreenBrowser> browsers)
		{
			return (await Task.WhenAll(browsers.Select((browser, index) =>
				FullRecordingBrowser.Create(index + 1, browser.ScrapingBrowser, RecordedElement.Action,
					Program.LoadCefInitSettings(), LoadBrowserSettings()
				)))).AsCountable();
		}

		/// <summary>
		/// Pool browsers use Unfrozen false, unlike the service's main browser, which sets it to
		/// true.
		/// </summary>
		public static ScrapingBrowserSettings LoadBrowserSettings()
		{
			return new ScrapingBrowserSettings()
			{
				IgnoreCertificateErrors = UserSettings.Current.IgnoreCertificateErrors,
				Unfrozen = false
			};
		}

		private static string GenerateInjectableCode(
			IEnumerable<Gatherer> kindGatherers,
			IEnumerable<Gatherer> extractors,
			IEnumerable<NamedKind> kinds,
			string dynamicInject,
			IEnumerable<TextGatherer> gatherers)
		{
			// Joins the gatherer, extractor, kind and transform declarations, then wraps the
			// project's own inject code in an immediately invoked function so its local variables
			// stay out of the page's global scope.
			return
				$"{kindGatherers.GetCode("___gatherers")} {extractors.GetCode("___extractors")} {kinds.GetCode()} {gatherers.GetCode("___transforms")} (function(){{ {dynamicInject} }})();";
		}


		public static ScraperProject LoadProject(bool openOnBadCode = false)
		{
			// The bad-code callback records that it ran and lets openOnBadCode decide whether
			// loading continues. A null project gets the machine-specific message only if that
			// callback ran.
			bool hasBadCode = false;
			ScraperProject p = ScraperProject.Load(CmdArguments.FileName, true,
				() =>
				{
					hasBadCode = true;
					return openOnBadCode;
				}, null, out _);

			if (p == null)
			{
				throw new Exception(hasBadCode
					? "The project must be saved on this machine before it can be opened."
					: "Could not load the project");
			}

			return p;
		}

		public static async Task<HeliumNodeService> CreateNodeService(
			CancellationToken globalCancellationToken,
			ScraperProject project,
			IGlobalLogger secondaryLog = null)
		{
			// The browser count is the smaller of the project limit and the user setting, or the
			// command line's --browsers when given. For example, limits of 4 and 2 give 2 browsers.
			var recorders = await CreateRecorders(Enumerable.Range(0, Math.Min(project.Settings.MaxBrowsers, CmdArguments.Browsers.Value > 0 ? CmdArguments.Browsers.Value : UserSettings.Current.BrowserCount))
				.Select(i => new OffscreenBrowser(DummyBrowserContext.Instance)).ToCountable());
			// Each recorder gets the block list, the injected code and the runtime settings
			// concurrently. The project gives timeouts in seconds and they are passed on in
			// milliseconds, so 30 becomes 30000. A secondary logger, when given, is combined with
			// the project log.
			await Task.WhenAll(recorders.Select(async rec =>
			{
				var browser = rec.ScrapingBrowser;
				await browser.SetBlockList(project.BlockList);
				await browser.SetDynamicInject(GenerateInjectableCode(project.KindGatherers, project.Extractors,
					project.Kinds, project.DynamicInject, project.TextGatherers));

				await browser.SetRuntimeSettings(new BrowserRuntimeSettings()
				{ 
					AutoWait = project.Settings.AutoWait,
					GlobalTimeout = project.Settings.GlobalTimeout*1000,
					ElementTimeout = project.Settings.ElementTimeout*1000,
					PopupAction = project.Settings.PopupHandling,
					ClearCookies = project.Settings.ClearCookies,
					ImageHandling = project.Settings.ImageHandling,
					UserAgent = project.Settings.UserAgent,
					LogInfo = new LogInfo(secondaryLog == null ? project.Log : new CombinedLogger(project.Log, secondaryLog)),
					LoggingInfo = new LoggingInfo()
					{
						LogLoadStart = UserSettings.Current.LogLoadStart,
						LogLoadEnd = UserSettings.Current.LogLoadEnd,
						LongRequestTime = UserSettings.Current.LongRequests,
					}
				});
			}));

			ProxyManager manager = ProxyManager.Initialize(CmdArguments.SplitCache.Value);
			manager.Log = project.Log;
			manager.Proxies = ProxySettings.Current.Proxies?.ToImmutableList();
			// Tells the proxy manager how to apply a proxy: a browser id of -1 means every
			// recorder, and any other id means the recorder matched by its browser id.
			manager.SetBrowsersProxy = async (browserId, proxyInfo) =>
			{
				var changedRecorders = browserId == -1
					? recorders
					: recorders.WhenFirst(b => b.ScrapingBrowser.Id == browserId).AsEnumerable();

				await Task.WhenAll(changedRecorders.Select((browser) => browser.ScrapingBrowser.SetRuntimeSettings(
					new BrowserRuntimeSettings()
					{
						ProxySetting = new ProxySetting(proxyInfo)
					})));
			};

			// The count passed on is the number of recorders actually built, and GetBrowserCount
			// reports it.
			return new HeliumNodeService(recorders, project, recorders.Count, globalCancellationToken);
		}

		public static async Task<HeliumNodeService> CreateNodeService(CancellationToken globalCancellationToken, bool openOnBadCode = false)
		{
			// A blank file name is rejected before any project loading starts.
			if (string.IsNullOrWhiteSpace(CmdArguments.FileName))
			{
				throw new Exception("A file name is required.");
			}

			var project = LoadProject(openOnBadCode);

			return await CreateNodeService(globalCancellationToken, project);
		}

		/// <summary>
		/// The entire program is wrapped in this method because we need something on the heap to 
		/// never be garbage collected. This prevents the GC from stopping the com channels.
		/// </summary>
		public static async Task Run()
		{
			// Both the event name and the pipe address include the service id, so nodes with
			// different ids use separate names.
			string mutexId = $"HeliumScraperNodeMutex{CmdArguments.ServiceId}";
			string serviceAddress = $"net.pipe://localhost/HeliumScraperNode/{CmdArguments.ServiceId}";
			// the name needs to match the TargetName property in Reference.cs in the API assemby of this project
			string serviceName = "Service";
			
			using (CancellationTokenSource cts = new CancellationTokenSource())
			using (var node = await CreateNodeService(cts.Token, CmdArguments.OpenUnsafeProject.Value))
			using (ServiceHost host = new ServiceHost(node, new Uri(serviceAddress)))
			{
				var binding = new NetNamedPipeBinding();
				// An infinite receive timeout keeps idle connections open, and int.MaxValue allows
				// very large messages.
				binding.ReceiveTimeout = TimeSpan.MaxValue;
				binding.MaxReceivedMessageSize = int.MaxValue;
				host.AddServiceEndpoint(typeof(IHeliumNodeService), binding, serviceName);
				EventWaitHandle mutex;
				// When no event with that name exists, mutex stays null and the node runs until
				// the process ends.
				EventWaitHandle.TryOpenExisting(mutexId, out mutex);
				try
				{
					host.Open();
					// The event is set only after the host has opened, so anything waiting on it
					// sees the endpoint ready.
					mutex?.Set();
					if(mutex != null)
						await Task.Run(() => mutex.WaitOne());
					else
						await Task.Delay(int.MaxValue);
					// Cancelling the global token stops running evaluations through their linked
					// token sources, and the five-second delay gives them time to finish before
					// the host closes.
					cts.Cancel();
					await Task.Delay(5000); // wait for the node service to close
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					// The finally block disposes the event and closes the host on every path,
					// including a failed open.
					mutex?.Dispose();
					host.Close();
				}
			}
		}
	}
}
