using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharpScraper {
    public partial class ScraperForm : System.Windows.Forms.Form, LambdaGUI.Forms.ITopElementEditor, CefSharpScraper.Forms.IMRUClient, IMainForm {
        private static Func<System.Windows.Forms.Form, Utilities.IPropertySource<LambdaGUI.Forms.ButtonStatus>> ButtonStatusSelector = delegate (System.Windows.Forms.Form form) {
            if (!(form is LambdaGUI.Forms.IHasButtonStatus window))
                return Utilities.PropertySource.Return<LambdaGUI.Forms.ButtonStatus>(null);

            return window.ButtonStatusProperty;
        };

        private static Func<TreeLanguage.Core.Cache.DatabaseElement<Data.HorizontalDatabaseItem>, Utilities.ISourceSet<Data.TableName>> TableNamesSelector = (TreeLanguage.Core.Cache.DatabaseElement<Data.HorizontalDatabaseItem> element) => Utilities.SourceSet.ToSourceSet<Data.TableName>(element.DatabaseItem);

        private static Func<CefSharpScraper.TextManipulation.TextGatherer, string> GathererNameSelector = (CefSharpScraper.TextManipulation.TextGatherer tg) => tg.Name;

        private static Func<CefSharpScraper.TextManipulation.TextGatherer, Func<string, string>> GathererDelegateSelector = (CefSharpScraper.TextManipulation.TextGatherer tg) => new Func<string, string>(tg.Execute);

        // Reports environment loading in the status bar; the returned callback marks the environment as loaded
        private Action CreateEnvironmentLoadedCallback() {
            // Create tcs to wait for the environment
            var envTCS = new TaskCompletionSource<bool>();

            async void OnStatusStripHandleCreated(object s, EventArgs e) {
                statusStrip.HandleCreated -= OnStatusStripHandleCreated;

                using (statusStrip.LeftStatus.Show("Loading...")) {
                    await envTCS.Task;
                }
                statusStrip.LeftStatus.Post("Ready", 6000);
            }

            statusStrip.HandleCreated += OnStatusStripHandleCreated;

            return () => {
                new TreeLanguage.Core.EnvironmentManager(CefSharpScraper.Lambda.HeliumCoreEnvironment.Instance);
                envTCS.SetResult(true);
            };
        }

        private async Task<int> PerformInParallel(Utilities.GlobalThreadLogger environmentLogger, string srcFolderPath, bool windowless) {
            var folder = Project.GetResource(TypescriptGenerator.heliumFolders) ?? string.Empty;
            var quotedFolder = "\"./" + folder.Replace("\"", "") + "\"";
            int results;

            // Create directory
            if (Directory.Exists(srcFolderPath) == false) {
                // Run command
                var sb = new StringBuilder($"make-helium --rootDir {quotedFolder} --init");
                results = await Documentator.RunCommand(environmentLogger, Project.FolderPath, sb.ToString(), CancellationToken.None, windowless);
                if (results == 0) {
                    Utilities.Logger.GlobalLog(this.CurrentLogProperty.Value, Utilities.LogType.Success, "Source directory created", true);
                    Process.Start(srcFolderPath);
                }
                else {
                    statusStrip.LeftStatus.Post("Source directory creation failed", 6000);
                }
            }
            else {
                // Create a random guid and make a a file with that guid
                Guid guid = Guid.NewGuid();
                string helFile = guid.ToString() + ".hls";
                string argsForHelium = $"make-helium --rootDir {quotedFolder} --output {helFile} {(Control.ModifierKeys.HasFlag(Keys.Shift) ? "--max" : "")}";

                results = await Documentator.RunCommand(environmentLogger, Project.FolderPath, argsForHelium, CancellationToken.None, windowless);
                if (results == 0) {
                    // Compile code
                    Action finishLogger = Utilities.Actions.Empty();

                    try {
                        var compiled = TreeLanguage.Parsing.LambdaCompiler.CompileTopElements(TreeLanguage.Core.InternalTermSource.Generator, File.ReadAllText(Path.Combine(Project.FolderPath, helFile)));
                        
                        // Compilation was successful
                        Utilities.TransactionManager.PerformTransaction(Project.Code, () => {
                            Project.Code.RemoveElements(Project.Code);
                            Project.Code.AddElements(compiled);
                        }, null);

                        finishLogger = () => Utilities.Logger.GlobalLog(this.CurrentLogProperty.Value, Utilities.LogType.Success, "Import Succeeded", true);
                    }
                    catch (Exception ex) {
                        results = -1;
                        finishLogger = () => this.CurrentLogProperty.Value.GlobalLog(Utilities.LogType.Error, "Import Failed", "Could not import code. " + ex.Message);
                    }
                    finally {
                        await Utilities.FileUtils.DeleteFileAsync(Path.Combine(Project.FolderPath, helFile));
                        finishLogger();
                    }
                }
                else {
                    statusStrip.LeftStatus.Post("Import Failed", 6000);
                }
            }

            if (results == 0) {
                try {
                    File.WriteAllText(Path.Combine(srcFolderPath, "helium.ts"), TypescriptGenerator.Generate(Project, environmentLogger));
                }
                catch (Exception ex) {

                    results = -1;
                    Utilities.Logger.GlobalLog(this.CurrentLogProperty.Value, Utilities.LogType.Error, $"Could not export globals. {ex.Message}", false);
                }
            }
            
            return results;
        }

        #region Commands

        // Apply code to all browsers
        public async Task AddConfigureCodeBrowsers(string code, CancellationToken ct) {
            var browsers = await GetAllBrowsers();
            await Task.WhenAll(browsers.Select(_ => _.ScrapingBrowser.SetDynamicInject(code)));
        }

        // Write to apply changed urls for blocking
        public async Task UpdateBlockListBrowsers(Utilities.ICountable<CefSharpShared.Utils.UrlPattern> list, CancellationToken ct) {
            var browsers = await GetAllBrowsers();
            await Task.WhenAll(browsers.Select(_ => _.ScrapingBrowser.SetBlockList(list)));
        }

        // Write to apply changed runtime settings
        public async Task UpdateRuntimeSettingsBrowsers(CefSharpShared.BrowserRuntimeSettings settings, CancellationToken ct) {
            var browsers = await GetAllBrowsers();
            await Task.WhenAll(browsers.Select(_ => _.ScrapingBrowser.SetRuntimeSettings(settings)));
        }

        // Apply proxy to the browser with the given id, or to all browsers when the id is -1
        public async Task UpdateBrowserProxy(CefSharpShared.ProxyInfo proxyInfo, int browserId, CancellationToken ct) {
            var browsers = await GetAllBrowsers();
            IEnumerable<CefSharpShared.States.FullRecordingBrowser> targets = browserId != -1
                ? Utilities.Maybe.AsEnumerable(Utilities.Maybe.WhenFirst<CefSharpShared.States.FullRecordingBrowser>(browsers, _ => _.ScrapingBrowser.Id == browserId))
                : browsers;

            await Task.WhenAll(targets
                .Select(browser => browser.ScrapingBrowser.SetRuntimeSettings(new CefSharpShared.BrowserRuntimeSettings() {
                    ProxySetting = new CefSharpShared.ProxySetting(proxyInfo)
                }))
                );
        }

        #endregion
    }
}
