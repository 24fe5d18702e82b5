/*
 * Integration checks that run against a live IScrapingBrowser. Each method takes the browser as
 * its argument, and Tester finds it through TestMethod. Most tests load a page, wait a fixed delay
 * for it to settle, then evaluate JavaScript and compare the result with Assert.ScriptResult.
 * Frame id -1 is the id the main-frame test uses, and most evaluations here pass it. Tests that
 * change runtime settings or the block list save the old values and restore them in finally,
 * because Tester passes the same browser to every test in turn.
 */
using CefSharp;
using CefSharp.OffScreen;
using CefSharpShared;
using CefSharpShared.Utils;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Utilities;

namespace CefSharpScraper.Tests
{
    public class ScrapingBrowserTests
    {
        [TestMethod]
        public void HasExpectedStartingAddress(IScrapingBrowser browser)
        {
            // Depends on the browser still showing its start page, so it fails if it runs after
            // any test that navigated.
            Assert.AreEqual("helium://start/", browser.Address);
        }

        [TestMethod]
        public async Task CanRunScriptsInParallel(IScrapingBrowser browser)
        {
            // Starts 1000 thread-pool tasks that each evaluate a trivial script at the same time.
            // The results are not checked, so the test passes unless some evaluation throws or
            // never completes.
            await Task.WhenAll(
                Enumerable.Range(0, 1000)
                .Select(i => Task.Run(async () =>
                {
                    return (await browser.EvaluateJavaScript(-1, "'heya'")).Result as string;
                })));
        }

        [TestMethod]
        public async Task CanRunScriptOnMainFrame(IScrapingBrowser browser)
        {
            var res = await browser.EvaluateJavaScript(-1, "10 + 10");
            // 10 + 10 comes back as a JavaScript number, and ScriptResult converts it to int so it
            // equals 20.
            Assert.ScriptResult(20, res);
        }

        [TestMethod]
        public async Task HasInjected(IScrapingBrowser browser)
        {
            var res = await browser.EvaluateJavaScript(-1, "window.___hasInjected");
            Assert.ScriptResult(true, res);
        }

        [TestMethod]
        public async Task HasJsObject(IScrapingBrowser browser)
        {
            // A successful round trip through window.___jsObject must return the upper-cased
            // argument.
            var res = await browser.EvaluateJavaScript(-1, "window.___jsObject.testToUpperCase('some thing')");
            Assert.ScriptResult("SOME THING", res);
        }

        [TestMethod]
        public async Task CanChangeDomainWithoutLosingJsobject(IScrapingBrowser browser)
        {
            // Two loads on different sites check that window.___jsObject is still present after a
            // cross-domain navigation. Each 500 ms delay lets a page settle before the next step.
            await browser.Load("https://www.google.com");
            await Task.Delay(500);
            await browser.Load("https://www.stackoverflow.com");
            await Task.Delay(500);
            var res = await browser.EvaluateJavaScript(-1, "window.___jsObject.testToUpperCase('some thing')");
            Assert.ScriptResult("SOME THING", res);
        }

        [TestMethod]
        public async Task AddressChangedFires(IScrapingBrowser browser)
        {
            string newAddress = null;

            // Need to load about:blank first otherwise it won't fire the second time
            await browser.Load("about:blank");

            // Keeps only the latest reported address, so the assertion sees the final one if the
            // event fires more than once.
            EventHandler<AddressChangedEventArgs> handler = (sender, e) =>
            {
                newAddress = e.Address;
            };

            ((IReadOnlyBrowser)browser).AddressChanged += handler;

            await browser.Load("https://www.testpages.example/eng/browser_testing/blank.html");
            // The 2-second wait gives the event time to arrive. The handler is removed before
            // asserting so it does not keep writing during later tests.
            await Task.Delay(2000);

            ((IReadOnlyBrowser)browser).AddressChanged -= handler;

            Assert.AreEqual("https://www.testpages.example/eng/browser_testing/blank.html", newAddress);
        }

        [TestMethod]
        public async Task CreatesBitmapOnOffscreen(IScrapingBrowser browser)
        {
            // On a browser that is not offscreen the body is skipped, and Tester logs the test as
            // OK.
            if (browser.IsOffscreen)
            {
                bool called = false;

                // Need to load about:blank first otherwise it won't fire the second time
                await browser.Load("about:blank");

                EventHandler<OnPaintEventArgs> handler = (sender, e) =>
                {
                    called = true;
                };

                ((IReadOnlyBrowser)browser).NewBitmap += handler;

                // Any paint raised by this load sets called. The 500 ms delay bounds how long the
                // test waits for that to happen.
                await browser.Load("https://www.example.com");
                await Task.Delay(500);

                ((IReadOnlyBrowser)browser).NewBitmap -= handler;

                Assert.IsTrue(called);
            }
        }

        [TestMethod]
        public async Task CanRunScriptsOnAllFrames(IScrapingBrowser browser)
        {
            await browser.Load("https://www.testpages.example/eng/browser_testing/frame_container.html");
            await Task.Delay(500);

            // The container page must yield exactly two frame results, and each must evaluate 10 +
            // 10 to 20.
            var ress = await browser.EvaluateJavaScriptOnAllFrames("10 + 10");
            Assert.AreEqual(2, ress.Length);
            Assert.ScriptResult(20, ress[0]);
            Assert.ScriptResult(20, ress[1]);
        }

        [TestMethod]
        public async Task HasJsObjectOnAllFrames(IScrapingBrowser browser)
        {
            await browser.Load("https://www.testpages.example/eng/browser_testing/frame_container.html");
            await Task.Delay(500);
 
            // Checks that window.___jsObject is bound inside each of the two frames, not only in
            // the top document.
            var ress = await browser.EvaluateJavaScriptOnAllFrames("window.___jsObject.testToUpperCase('some thing')");
            Assert.AreEqual(2, ress.Length);
            Assert.ScriptResult("SOME THING", ress[0]);
            Assert.ScriptResult("SOME THING", ress[1]);
        }

        [TestMethod]
        public async Task TakesScreenshotOnOfsscreen(IScrapingBrowser browser)
        {
            if (browser.IsOffscreen)
            {
                await browser.Load("https://www.example.com");
                await Task.Delay(1000);

                // Waits up to 10 seconds for a screenshot. If the call returns null, reading
                // Bitmap throws, and Tester logs that as a failure.
                var res = browser.ScreenshotOrNull(TimeSpan.FromSeconds(10));

                Assert.IsTrue(res.Bitmap.Width > 0 && res.Bitmap.Height > 0);
            }
        }

        [TestMethod]
        public async Task PromisesWork(IScrapingBrowser browser)
        {
            await browser.Load("https://www.testpages.example/eng/browser_testing/blank.html");
            await Task.Delay(1000);

            // The promise id is interpolated into the script, so page code can resolve this
            // promise through ___jsObject.setAsyncResponse.
            var promise = browser.CreatePromise();

            // Asynchronously set value
            await browser.EvaluateJavaScript(-1, $"setTimeout(() => ___jsObject.setAsyncResponse({promise.Id}, 'lol'), 500)");

            // The 1000 ms token bounds the wait: 'lol', set at about 500 ms, must arrive before
            // cancellation.
            using (var cts = new CancellationTokenSource(1000))
            {
                var res1 = await browser.WaitForPromise(promise.Id, -1, 0, cts.Token);

                Assert.IsTrue(res1.HasValue);
                Assert.AreEqual("lol", res1.Value);
            }
        }

        [TestMethod]
        public async Task CanClearCookies(IScrapingBrowser browser)
        {
            await browser.Load("https://www.example.com");
            await Task.Delay(500);

            // The cookie is set from page script. !!document.cookie turns the cookie string into a
            // boolean that is true when any cookie is visible to the page.
            await browser.EvaluateJavaScript(-1, "document.cookie = 'the_cookie_name=the_cookie_value; path=/';");
            var res1 = await browser.EvaluateJavaScript(-1, "!!document.cookie");

            Assert.ScriptResult(true, res1);

            // After ClearAllCookies, the same page must see no cookies at all.
            await browser.ClearAllCookies();

            var res2 = await browser.EvaluateJavaScript(-1, "!!document.cookie");

            Assert.ScriptResult(false, res2);
        }

        [TestMethod]
        public async Task CanClickElement(IScrapingBrowser browser)
        {
            await browser.Load("https://www.testpages.example/eng/browser_testing/features.html");

            // Clicks the first element matching #clickme in the top document. The test expects the
            // page to write 'Clicked!' into #msg as a result.
            await browser.ClickElement(-1, ElementSelector.TopDocument.Css("#clickme").AddIndex(0).Indexed);

            var msg = await browser.EvaluateJavaScript(-1, "document.querySelector('#msg').innerText");

            Assert.ScriptResult("Clicked!", msg);
        }

        [TestMethod]
        public async Task CanPressEnter(IScrapingBrowser browser)
        {
            await browser.Load("https://www.testpages.example/eng/browser_testing/features.html");
            await Task.Delay(500);

            // (int)Keys.Enter is 13, the same key code that CanPressEnterUsingJsObject sends from
            // script.
            await browser.PressKey(-1, (int)Keys.Enter);

            var msg = await browser.EvaluateJavaScript(-1, "document.querySelector('#msg').innerText");

            Assert.ScriptResult("Submitted!", msg);
        }

        [TestMethod]
        public async Task CanTypeText(IScrapingBrowser browser)
        {
            await browser.Load("https://www.testpages.example/eng/browser_testing/features.html");
            await Task.Delay(500);

            // The text goes to whichever element takes the keystrokes. The assertion expects it to
            // be #input.
            await browser.TypeText(-1, "Holas!", 0, CancellationToken.None);

            var msg = await browser.EvaluateJavaScript(-1, "document.querySelector('#input').value");

            Assert.ScriptResult("Holas!", msg);
        }

        [TestMethod]
        public async Task WaitsForLoading(IScrapingBrowser browser)
        {
            // Saves the settings so finally can restore GlobalTimeout.
            var oldSettings = await browser.GetRuntimeSettings();

            try
            {
                // Need to load about:blank first otherwise it won't wait
                await browser.Load("about:blank");
                await Task.Delay(100);

                // Raises GlobalTimeout to 20000 ms so the timeout does not end the wait on the
                // slow page.
                await browser.SetRuntimeSettings(new BrowserRuntimeSettings
                {
                    GlobalTimeout = 20000,
                });

                // Load must take between 5000 and 10000 ms, which shows it waited for the slow
                // page to finish instead of returning early.
                await Assert.RunTime(5000, 10000, () => browser.Load("https://www.testpages.example/eng/browser_testing/sleep.php?s=5"));
            }
            finally
            {
                await browser.SetRuntimeSettings(new BrowserRuntimeSettings
                {
                    GlobalTimeout = oldSettings.GlobalTimeout,
                });
            }
        }

        [TestMethod]
        public async Task LoadingTimesOutOnOffScreen(IScrapingBrowser browser)
        {
            if (browser.IsOffscreen)
            {
                var oldSettings = await browser.GetRuntimeSettings();

                try
                {
                    await browser.Load("about:blank");

                    // The 5000 ms timeout is well below the page's delay.
                    await browser.SetRuntimeSettings(new BrowserRuntimeSettings
                    {
                        GlobalTimeout = 5000,
                    });

                    // Load must return after at least 5000 ms and before 18000 ms, which shows the
                    // timeout ended the wait rather than the page finishing.
                    await Assert.RunTime(5000, 18000, () => browser.Load("https://www.testpages.example/eng/browser_testing/sleep.php?s=20"));
                }
                finally
                {
                    await browser.SetRuntimeSettings(new BrowserRuntimeSettings
                    {
                        GlobalTimeout = oldSettings.GlobalTimeout,
                    });
                }
            }
        }

        [TestMethod]
        public async Task CanStopLoading(IScrapingBrowser browser)
        {
            var oldSettings = await browser.GetRuntimeSettings();

            try
            {
                await browser.Load("about:blank");

                // A 60000 ms timeout keeps the timeout itself from ending the load within the
                // measured window.
                await browser.SetRuntimeSettings(new BrowserRuntimeSettings
                {
                    GlobalTimeout = 60000,
                });

                // The load is started without being awaited, and StopLoading is called 5000 ms
                // later. The block must finish within 5000 to 18000 ms, which shows StopLoading
                // returned well before the page would have finished.
                await Assert.RunTime(5000, 18000, async () => 
                {
                    browser.Load("https://www.testpages.example/eng/browser_testing/sleep.php?s=20").Forget();
                    await Task.Delay(5000);
                    await browser.StopLoading();
                });
            }
            finally
            {
                await browser.SetRuntimeSettings(new BrowserRuntimeSettings
                {
                    GlobalTimeout = oldSettings.GlobalTimeout,
                });
            }
        }

        [TestMethod]
        public async Task GoesToErrorPage(IScrapingBrowser browser)
        {
            await browser.Load("about:blank");
            await browser.Load("http://www.fhal40a9jfpjhgoiea98yh4.com");
            await Task.Delay(10000);

            var res = await browser.EvaluateJavaScript(-1, "document.querySelector('span.link').innerText == 'http://www.fhal40a9jfpjhgoiea98yh4.com/'");
            Assert.ScriptResult(true, res);

            Assert.IsTrue(browser.Address.StartsWith("helium://error/"));
        }

        [TestMethod]
        public async Task BlocksURL(IScrapingBrowser browser)
        {
            // Saves the current block list so finally can put it back even when an assertion
            // throws.
            var blockList = browser.GetBlockList();

            try
            {
                const string blockedUrl = "https://www.testpages.example/eng/img/rocket8.png";

                // Replaces the block list with this one image URL until finally restores the saved
                // list.
                await browser.SetBlockList(Countable.Unit(new UrlPattern(blockedUrl)));

                await browser.Load("about:blank");
                // The random nocache query makes each load a distinct page URL, so the page is
                // requested afresh rather than reused from an earlier load.
                await browser.Load($"https://www.testpages.example/eng/browser_testing/image.html?nocache={MathUtils.RandomString(10)}");
                await Task.Delay(1000);

                var res = await browser.EvaluateJavaScript(-1, "document.querySelector('img').width");

                // A blocked image reports width 0.
                Assert.ScriptResult(0, res);
            }
            finally
            {
                await browser.SetBlockList(blockList);
            }
        }

        [TestMethod]
        public async Task InterceptsImage(IScrapingBrowser browser)
        {
            var settings = await browser.GetRuntimeSettings();

            try
            {
                // Only ImageHandling is set here, and finally restores only ImageHandling.
                await browser.SetRuntimeSettings(new BrowserRuntimeSettings
                {
                    ImageHandling = ImageHandling.Intercept,
                });

                await browser.Load("about:blank");
                await browser.Load($"https://www.testpages.example/eng/browser_testing/image.html?nocache={MathUtils.RandomString(10)}");
                await Task.Delay(1000);

                var res = await browser.EvaluateJavaScript(-1, "document.querySelector('img').width");

                // With Intercept the image reports width 1, while the blocking tests expect 0.
                Assert.ScriptResult(1, res);
            }
            finally
            {
                await browser.SetRuntimeSettings(new BrowserRuntimeSettings
                {
                    ImageHandling = settings.ImageHandling,
                });
            }
        }

        [TestMethod]
        public async Task BlocksImage(IScrapingBrowser browser)
        {
            var settings = await browser.GetRuntimeSettings();

            try
            {
                await browser.SetRuntimeSettings(new BrowserRuntimeSettings
                {
                    ImageHandling = ImageHandling.Block,
                });

                await browser.Load("about:blank");
                await browser.Load($"https://www.testpages.example/eng/browser_testing/image.html?nocache={MathUtils.RandomString(10)}");
                await Task.Delay(1000);

                var res = await browser.EvaluateJavaScript(-1, "document.querySelector('img').width");

                // With ImageHandling.Block the img reports width 0, the same result the URL block
                // list gives.
                Assert.ScriptResult(0, res);
            }
            finally
            {
                await browser.SetRuntimeSettings(new BrowserRuntimeSettings
                {
                    ImageHandling = settings.ImageHandling,
                });
            }
        }

        [TestMethod]
        public async Task CanPressEnterUsingJsObject(IScrapingBrowser browser)
        {
            await browser.Load("https://www.testpages.example/eng/browser_testing/features.html");
            await Task.Delay(500);

            // Sends key code 13 from page script, passing the frame id that the page keeps in
            // window.___global.frameId. The following 500 ms wait lets the key take effect before
            // #msg is read.
            await browser.EvaluateJavaScript(-1, "window.___jsObject.pressKey(window.___global.frameId, 13)");

            await Task.Delay(500);

            var msg = await browser.EvaluateJavaScript(-1, "document.querySelector('#msg').innerText");

            Assert.ScriptResult("Submitted!", msg);
        }

        [TestMethod]
        public async Task CanSelectInCrossDomainFrame(IScrapingBrowser browser)
        {
            await browser.Load("https://www.testpages.example/eng/browser_testing/cd_frame.html");
            await Task.Delay(2000);

            // FrameDocument turns the first iframe of the top document into a frame selector. The
            // Frame of the found element is then used as the frame id for evaluating inside that
            // iframe, even though its content comes from another domain.
            var els = await browser.FindElement(
                ElementSelector.FrameDocument(
                    ElementSelector.TopDocument
                        .Css("iframe")
                        .AddIndex(0)), 
                CancellationToken.None);

            var result = await browser
                .EvaluateJavaScript(els.Frame, "document.querySelector('h1').innerText");


            Assert.ScriptResult("Example Domain", result);
        }

        [TestMethod]
        public async Task SelectsTheRightFrames(IScrapingBrowser browser)
        {
            await browser.Load("https://www.testpages.example/eng/browser_testing/frames/index.html");

            // Each builder goes down two frame levels: it selects the outer frame by id, enters
            // it, selects the inner frame by id and enters that, so FindElement resolves to the
            // inner frame's document.
            var builder1_1 =
                ElementSelector.TopDocument
                    .Css("#frame1").AddIndex(0)
                    .EnterFrame()
                    .Css("#frame1_1").AddIndex(0)
                    .EnterFrame();

            var elements1_1 = await browser.FindElement(builder1_1, CancellationToken.None);
            var res1_1 = await browser.EvaluateJavaScript(elements1_1.Frame, "document.querySelector('#name').innerText");



            var builder1_2 =
                ElementSelector.TopDocument
                    .Css("#frame1").AddIndex(0)
                    .EnterFrame()
                    .Css("#frame1_2").AddIndex(0)
                    .EnterFrame();

            var elements1_2 = await browser.FindElement(builder1_2, CancellationToken.None);
            var res1_2 = await browser.EvaluateJavaScript(elements1_2.Frame, "document.querySelector('#name').innerText");



            var builder2_1 =
                ElementSelector.TopDocument
                    .Css("#frame2").AddIndex(0)
                    .EnterFrame()
                    .Css("#frame2_1").AddIndex(0)
                    .EnterFrame();

            var elements2_1 = await browser.FindElement(builder2_1, CancellationToken.None);
            var res2_1 = await browser.EvaluateJavaScript(elements2_1.Frame, "document.querySelector('#name').innerText");

            var builder2_2 =
                ElementSelector.TopDocument
                    .Css("#frame2").AddIndex(0)
                    .EnterFrame()
                    .Css("#frame2_2").AddIndex(0)
                    .EnterFrame();

            var elements2_2 = await browser.FindElement(builder2_2, CancellationToken.None);
            var res2_2 = await browser.EvaluateJavaScript(elements2_2.Frame, "document.querySelector('#name').innerText");





            // All four lookups run before any comparison. Each inner page's #name text must match
            // the path of the frames used to reach it.
            Assert.ScriptResult("1_1", res1_1);
            Assert.ScriptResult("1_2", res1_2);
            Assert.ScriptResult("2_1", res2_1);
            Assert.ScriptResult("2_2", res2_2);
        }
    }
}
