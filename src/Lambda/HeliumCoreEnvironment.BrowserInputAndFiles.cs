/*
 * Builds the script-language built-ins that drive the browser and write output files. Most of them
 * are factories that return a delegate made by BrowserMethod. That delegate's callback receives
 * the scraper context, a cancellation token, an element and the argument actions, reads the
 * arguments with ContinueAsLiteral, then hands off to a method on the element. BrowserReset and
 * IsValidLink are direct implementations instead. File output runs from WriteFile into CreateFile,
 * which writes under the project's output folder and yields the written file's name. Where a
 * built-in takes several arguments, the nesting fixes the order: args[0] is read before args[1],
 * then args[2].
 */
using CefSharpScraper.Lambda;
using System;

namespace CefSharpScraper.Lambda
{
    public partial class HeliumCoreEnvironment
    {
        /// <summary>
        /// Reads args[0] as the script text and runs it on the element through
        /// NowEvaluateJavaScript with the context's browser, passing the fixed string "null" as the
        /// last argument.
        /// </summary>
        private static Func<TreeLanguage.Core.IContext, Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>>, TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> EvaluateScript()
        {
            return BrowserMethod((context, ct, elem, args) =>
            TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(
                args[0], arg =>
            {
                return elem.NowEvaluateJavaScript(context.Browser, context, ct, arg, "null");
            }));
        }
        /// <summary>
        /// args[0] must evaluate to a string URL, which is handed to elem.ThenLoad together with
        /// the context's browser and the token.
        /// </summary>
        private static Func<TreeLanguage.Core.IContext, Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>>, TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> BrowserLoad()
        {
		    return BrowserMethod((context, ct, elem, args) =>
            TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(
                args[0], url => 
                {
                    return elem.ThenLoad(context.Browser, ct, url);
                }
            ));
        }
        /// <summary>
        /// This is not a factory and bypasses BrowserMethod, so it needs no element. The context is
        /// cast to IScraperContext, and any other IContext throws InvalidCastException. The work is
        /// deferred inside StackMonad.Replace, which supplies the token, before args[0] is read as
        /// the URL for the static RecordedElement.Reset.
        /// </summary>
        private static TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue> BrowserReset(TreeLanguage.Core.IContext _context, 
            Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> args)
        {
            var context = (IScraperContext)_context;
            return TreeLanguage.Utils.StackMonad.Replace<TreeLanguage.Core.Runtime.ILambdaValue>(ct => 
            TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(args[0], url =>
                RecordedElement.Reset(context.Browser, ct, url)));
        }
        /// <summary>
        /// Takes no script arguments: args is ignored, and everything comes from the element and
        /// the context.
        /// </summary>
        private static Func<TreeLanguage.Core.IContext, Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>>, TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> BrowserNavigate()
        {
            return BrowserMethod((context, ct, elem, args) =>
            {
                return elem.ThenNavigate(context.Browser, context, ct);
            });
        }

        private static Func<TreeLanguage.Core.IContext, Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>>, TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> TypeText()
        {
            return BrowserMethod((context, ct, elem, args) =>
                    TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(args[0], text =>
                    {
                        // The per-character delay is not a script argument but the project's
                        // TypeTextDelay setting, so changing it affects every TypeText call.
                        return elem.ThenTypeText(context.Browser, context, ct, text, context.Project.Settings.TypeTextDelay);
                    }));
        }
        private static Func<TreeLanguage.Core.IContext, Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>>, TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> PressKey()
        {
            return BrowserMethod((context, ct, elem, args) =>
                    TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<double>(args[0], key =>
                    {
                        // Script numbers arrive as double, so Convert.ToInt32 rounds to nearest
                        // even: 13.0 gives 13, 12.5 gives 12 and 13.5 gives 14. NaN, or a value
                        // outside the Int32 range, throws OverflowException.
                        return elem.ThenPressKey(context.Browser, context, ct, Convert.ToInt32(key));
                    }));
        }
        private static Func<TreeLanguage.Core.IContext, Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>>, TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> FocusFrame()
        {
            return BrowserMethod((context, ct, elem, args) =>
            {
                return elem.ThenFocusFrame(context.Browser, context, ct);
            });
        }

        private static Func<TreeLanguage.Core.IContext, Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>>, TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> ExtractProperty()
        {
            return BrowserMethod((context, ct, elem, args) =>
                    TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(args[0], name =>
                    {
                        // A null from NowExtractProperty becomes an empty string, so the script
                        // always receives a string value.
                        return TreeLanguage.Utils.StackMonad.Select<string, TreeLanguage.Core.Runtime.ILiteralValue<string>>(
                            elem.NowExtractProperty(context.Browser, context, ct, name), 
                            val => TreeLanguage.Core.Runtime.StringValue.Create(val ?? ""));
                    }));
        }
        private static Func<TreeLanguage.Core.IContext, Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>>, TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> ExtractAttribute()
        {
            return BrowserMethod((context, ct, elem, args) =>
                    TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(args[0], name =>
                    {
                        // Same null-to-empty mapping as ExtractProperty, applied to the attribute
                        // value.
                        return TreeLanguage.Utils.StackMonad.Select<string, TreeLanguage.Core.Runtime.ILiteralValue<string>>(
                            elem.NowExtractAttribute(context.Browser, context, ct, name),
                            val => TreeLanguage.Core.Runtime.StringValue.Create(val ?? ""));
                    }));
        }
        private static Func<TreeLanguage.Core.IContext, Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>>, TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> DownloadFile()
        {
            return BrowserMethod(true, (context, ct, elem, args) =>
            TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(
                args[0], url => {
                    // A null name and overwrite false make this the one-argument form of
                    // DownloadFileAs, leaving the choice of file name to NowDownload.
                    return elem.NowDownload(context.Browser, ct, url, null, false);
                }
            ));
        }
        /// <summary>
        /// Returns a deferred action, so nothing touches the disk until the stack runs it. The
        /// result is the written file's name without its directory. Any failure comes back as a
        /// failed action rather than an exception.
        /// </summary>
        private static TreeLanguage.Utils.IStackAction<string> CreateFile(IScraperContext context, System.Threading.CancellationToken ct, 
            string data, string fileName, bool overwrite, bool base64)
        {
            return TreeLanguage.Utils.StackMonad.Replace<string>(() =>
            {
                try
                {
                    // A cancellation that is already requested yields an empty action, not a
                    // failure, and no file is created.
                    if (ct.IsCancellationRequested) return TreeLanguage.Utils.StackMonad.Empty<string>();
                    // Decoding happens before the target file is opened, so malformed base64
                    // leaves an existing file as it was while the catch below turns the
                    // FormatException into a failed action.
                    var bytes = base64 ? Convert.FromBase64String(data) : null;
                    // Exceptions from creating the target file under OutputFilesPath are caught
                    // below in the same way as write errors.
                    using (var fileStream = CefSharpServer.Downloader.CreateTargetFile(context.Project.OutputFilesPath, overwrite, fileName))
                    {
                        if (base64)
                        {
                            using (var binaryWriter = new System.IO.BinaryWriter(fileStream))
                            {
                                binaryWriter.Write(bytes);
                            }
                        }
                        else 
                        {
                            // StreamWriter over a Stream writes UTF-8 without a byte-order mark.
                            // Disposing it flushes the text and closes the underlying stream.
                            using (var streamWriter = new System.IO.StreamWriter(fileStream))
                            {
                                streamWriter.Write(data);
                            }
                        }
                        return TreeLanguage.Utils.StackMonad.Complete(System.IO.Path.GetFileName(fileStream.Name));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, whether from decoding, opening or writing, becomes a failed
                    // action. Its message is prefixed "Could not write file." and the original
                    // exception is kept as InnerException.
                    return TreeLanguage.Utils.StackMonad.Fail<string>(
                        new Exception("Could not write file. " + ex.Message, ex));
                }
            });
        }
        /// <summary>
        /// The base64 flag is fixed when the built-in is created, so one factory serves both a text
        /// and a binary variant. Scripts supply data, file name and overwrite flag as args[0],
        /// args[1] and args[2]. The name returned by CreateFile is wrapped as a StringValue.
        /// </summary>
        private static Func<TreeLanguage.Core.IContext, Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>>, TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> WriteFile(bool base64)
        {
            return BrowserMethod(true, (context, ct, elem, args) =>
            TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(
                args[0], data => 
                {
                    return TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(
                        args[1], name =>
                        {
                            return TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<bool>(
                                args[2], overwrite =>
                                {
                                    return TreeLanguage.Utils.StackMonad.Select<string, TreeLanguage.Core.Runtime.ILiteralValue<string>>(    
                                        CreateFile(context, ct, data, name, overwrite, base64), 
                                        TreeLanguage.Core.Runtime.StringValue.Create);
                                });
                        });
                }
            ));
        }
        /// <summary>
        /// Same three-argument shape as WriteFile: url, name and overwrite are read in that order
        /// and passed unchanged to NowDownload.
        /// </summary>
        private static Func<TreeLanguage.Core.IContext, Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>>, TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> DownloadFileAs()
        {
            return BrowserMethod(true, (context, ct, elem, args) =>
            TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(
                args[0], url =>
                {
                    return TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(
                        args[1], name =>
                        {
                            return TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<bool>(
                                args[2], overwrite => {
                                    return elem.NowDownload(context.Browser, ct, url, name, overwrite);
                                });
                        });
                }));
        }
        /// <summary>
        /// Unlike ExtractProperty, the result of NowExtract is returned as it is, with no
        /// null-to-empty mapping here.
        /// </summary>
        private static Func<TreeLanguage.Core.IContext, Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>>, TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> Extract()
        {
            return BrowserMethod((context, ct, elem, args) =>
            TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(
                args[0], name => 
                {
                    return elem.NowExtract(context.Browser, context, ct, name);
                }
            ));
        }
        private static TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue> IsValidLink(
            Utilities.ICountable<TreeLanguage.Utils.IStackAction<TreeLanguage.Core.Runtime.ILambdaValue>> args)
        {
            return TreeLanguage.Core.LambdaStackMonad.ContinueAsLiteral<string>(
                args[0], str =>
                {
                    return TreeLanguage.Core.LambdaStackMonad.Complete(
                        str.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ||
                        str.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ||
                        str.StartsWith("file:", StringComparison.OrdinalIgnoreCase));
                });
        }
    }
}
