/*
 * Hosts one service instance that runs JavaScript in its own offscreen browser and evaluates
 * compiled lambda code against a scraping context, returning the results as strings. The
 * constructor starts the main browser in the background and exposes the library object and a
 * promise resolver to its pages. RunScript waits for that browser, switches the library into
 * execution mode, and hands the script to the resolver, which completes through callbacks from the
 * page. Evaluate builds a fresh context on each call and writes its output as JSON into a string.
 * Saved elements and temporary data are shared across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using CefSharpServer;
using CefSharpShared;
using CefSharpScraper.Lambda;
using CefSharpScraper.Library;
using CefSharpScraper.Project;
using CefSharpShared.States;
using HeliumExtensionsCore.Service;
using LambdaGUI.Lambda;
using LambdaGUI.LambdaTokens.Parsing;
using System.IO;
using CefSharp;
using CefSharpScraper.Data;
using Newtonsoft.Json;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.Runtime;
using TreeLanguage.Utils;
using Utilities;

namespace CefSharpScraper.Server
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)] // to have a non static class
	public class HeliumNodeService : IHeliumNodeService, IDisposable
	{
		/// <summary>
		/// Captures whatever synchronization context is current on the thread that constructs the
		/// service.
		/// </summary>
		private readonly SavedState.SavedElements SavedElements = new SavedState.SavedElements(SynchronizationContext.Current);
		private readonly TemporaryDatabase TemporaryData = new TemporaryDatabase();

		private bool Disposed = false;

		private readonly CancellationToken GlobalCancellationToken;

		// this is started in the class constructor ASAP since we want to have a constructor so that we can dispose it.
		private readonly Task<OffscreenBrowser> MainBrowser;
		private readonly JavaScriptPromiseResolver PromiseResolver;
		private readonly LibraryObject Library;

		private readonly ICountable<FullRecordingBrowser> Browsers;
		private readonly ScraperProject Project;
		private readonly int BrowserCount;

		public HeliumNodeService(ICountable<FullRecordingBrowser> browsers, ScraperProject project,
			int browserCount, CancellationToken globalCancellationToken)
		{
			Browsers = browsers;
			Project = project;
			BrowserCount = browserCount;
			GlobalCancellationToken = globalCancellationToken;
			SchemeHandlerFactory.RegisterCustomPath("library", "Library");
			PromiseResolver = new JavaScriptPromiseResolver("___resolver");
			Library = new LibraryObject(() => new LibraryContext(HeliumConverter.Instance, project,
				new DummyTopElementEditor(), browsers.ToCountable(), project.Settings.MaxBrowsers,
				SavedElements, TemporaryData, readOnly: true));
			// The task is not awaited here, so construction returns at once; RunScript awaits it,
			// so the first script waits for the library page to load. Index 0 keeps this browser
			// apart from the pool's recorders, which Main numbers from 1.
			MainBrowser = Task.Run(async () =>
			{
				ScrapingBrowserSettings bsettings = new ScrapingBrowserSettings()
				{
					IgnoreCertificateErrors = UserSettings.Current.IgnoreCertificateErrors,
					Unfrozen = true,
					JsObjects = new Dictionary<string, object>()
					{
						{"___library", Library},
						{"___resolver", PromiseResolver}
					}
				};
				var b = new OffscreenBrowser(DummyBrowserContext.Instance);
				var browser = await FullRecordingBrowser.Create(0, b.ScrapingBrowser, RecordedElement.Action, Program.LoadCefInitSettings(), bsettings);
				await Task.Delay(100);
				await browser.ScrapingBrowser.Load("helium://custom/library/index.html");
				// The offscreen wrapper is returned because RunScript reaches the page frame
				// through its ChromeBrowser.
				return b;
			});
		}

		private ScraperContext CreateContext()
		{
			return new ScraperContext(HeliumConverter.Instance, Project, new DummyTopElementEditor(), 
				Browsers, Project.Settings.MaxBrowsers, SavedElements, TemporaryData, true);
		}

		public int GetBrowserCount()
		{
			return BrowserCount;
		}

		public async Task<string> RunScript(string script, TimeSpan timeout)
		{
			var browser = await MainBrowser;
			// The library switches to execution mode for the script and back to edition mode in
			// the finally block, even when the script fails.
			await Library.PrepareForExecution();
			try
			{
				try
				{
					try
					{
						return (await PromiseResolver.RunScript(browser.ChromeBrowser.GetMainFrame(), script, timeout))?.ToString() ?? "";
					}
					catch (AggregateException ex)
					{
						throw ex.InnerException;
					}
				}
				catch (Exception ex)
				{
					// Script errors come back as the result text instead of being thrown.
					return ex.Message;
				}
			}
			finally
			{
				await Library.PrepareForEdition();
			}
		}

		public async Task<string> Evaluate(string code, TimeSpan timeout)
		{
			try
			{
				// TimeSpan.MaxValue means no timeout, so that source never cancels by itself; the
				// linked source cancels on either the global token or the timeout.
				using (CancellationTokenSource timeoutCts = timeout == TimeSpan.MaxValue ? new CancellationTokenSource() : new CancellationTokenSource(timeout))
				using (CancellationTokenSource localCts = CancellationTokenSource.CreateLinkedTokenSource(GlobalCancellationToken, timeoutCts.Token))
				{
					var ctx = CreateContext();
					// The code is compiled as a do-block term. PrepareToWrite returns a tuple
					// whose third item configures the JSON writer and whose fourth builds the
					// runnable action from that writer.
					var term = IndentLambdaCompiler.CompileDoBlockTerm(Project.Assignments.Generator, code);
					var res = ctx.PrepareToWrite(term);
					using (StringWriter stringWriter = new StringWriter())
					using (JSONDataWriter writer = new JSONDataWriter(stringWriter, res.Item3))
					{
						var action = res.Item4(writer);
						try
						{
							var result = await action.RunAsync(ctx, localCts.Token);
							// An error carried in the result is rethrown so it gets the same
							// message formatting as thrown exceptions.
							if (result.HasError)
								throw result.Error;
							return stringWriter.ToString();
						}
						catch(Exception exception)
						{
							// The three callbacks give messages for a timeout, a failure carrying
							// a stack error, and any other exception; the last two indent their
							// details by two spaces.
							throw new Exception(exception.ReadException(
								() => "Execution timed out.",
								sme => "Execution failed. " + sme.StackError.Stringify().IndentDown("  "),
								ex => "Execution failed with unexpected error. " + exception.FirstMessage().IndentDown("  ")
							));
						}
					}
				}
			}
			catch (Exception e)
			{
				// Every failure leaves as a FaultException carrying only the message, which WCF
				// returns to the client as a fault.
				throw new FaultException(e.Message);
			}
		}

		public void Debug()
		{
			System.Diagnostics.Debugger.Launch();
		}
		
		public void Dispose()
		{
			// The flag makes repeated Dispose calls dispose the temporary data only once.
			if (!Disposed)
			{
				Disposed = true;
				TemporaryData.Dispose();
			}
		}
	}



	/// <summary>
	/// Bridges an async page script back to .NET. The object is exposed to the page under Name, and
	/// the wrapped script calls accept or reject on it to complete the pending task.
	/// </summary>
	public class JavaScriptPromiseResolver
	{
		public string Name { get; }

		public JavaScriptPromiseResolver(string name)
		{
			Name = name;
		}

		/// <summary>
		/// Each RunScript call replaces this source, and accept and reject complete whichever
		/// source is current.
		/// </summary>
		private TaskCompletionSource<string> TaskSource = null;
		internal async Task<string> RunScript(IFrame frame, string script, TimeSpan timeout)
		{
			TaskSource = new TaskCompletionSource<string>();
			// The script is evaluated as an expression. A value whose constructor is named Seq is
			// dumped first, then the value is JSON-stringified and passed to accept, while a
			// thrown string or error message goes to reject. For example, the script 1+1 ends by
			// calling accept with the text 2.
			var code = $"(async function() {{ try {{ var seq = ({script});var result = JSON.stringify(seq && seq.constructor.name === 'Seq' ? (await seq.dump()) : seq); {Name}.accept(result); }} catch (e) {{ {Name}.reject(typeof e === 'string' ? e : (e.message || 'Unknown script error.')); }} }})();";
			var response = await frame.EvaluateScriptAsync(code, "about:blank", timeout: timeout);
			// A script that does not run (a syntax error, no engine) never calls back, so its
			// failure is the result.
			if (!response.Success) TaskSource.TrySetException(new Exception(response.Message));
			return await TaskSource.Task;
		}
		/// <summary>
		/// TrySetResult and TrySetException ignore a second completion, so only the first accept or
		/// reject takes effect.
		/// </summary>
		public void accept(string result)
		{
			TaskSource.TrySetResult(result);
		}
		public void reject(string error)
		{
			TaskSource.TrySetException(new Exception(error));
		}
	}
}
