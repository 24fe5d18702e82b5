/*
 * Tests ProjectSettings defaults, change notification and argument lookup, the link and
 * command-line parsing of CmdArguments, and DatabaseLog writing to and clearing its log table. The
 * CmdArguments tests run inside Isolated.Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CefSharpScraper.Data;
using CefSharpScraper.Project;
using Utilities;
using Xunit;

namespace CefSharpScraper.UnitTests
{
    public class SettingsAndLogTests
    {
        [Fact]
        public void SettingsStartAtTheirDefaultsAndTellTheirChanges()
        {
            var settings = new ProjectSettings();
            settings.SetDefaultValues();
            Assert.Equal(500, settings.AutoWait);
            Assert.Equal(12, settings.ElementTimeout);
            var seen = new List<int>();
            var changed = 0;
            // Both the property stream and PropertyChanged see only one change for two equal
            // assignments, so setting the same value again notifies nothing.
            settings.AutoWaitProperty.Subscribe(seen.Add);
            settings.PropertyChanged += (s, e) => changed++;
            settings.AutoWait = 800;
            settings.AutoWait = 800;
            Assert.Equal(new[] { 800 }, seen);
            Assert.Equal(1, changed);
            // A maximum of 0 browsers is rejected with an ArgumentException.
            Assert.Throws<ArgumentException>(() => settings.MaxBrowsers = 0);
            // DefaultArgument holds name=value pairs joined by &; a name that is not present gives
            // null.
            settings.DefaultArgument = "city=Rome&page=2";
            Assert.Equal("Rome", settings.GetArgument("city"));
            Assert.Null(settings.GetArgument("missing"));
        }

        [Fact]
        public void LinkArgumentsOverrideTheProjectsDefaults()
        {
            Isolated.Run(() =>
            {
                // A link is the project path followed by ? and its arguments. Here %20 decodes to
                // a space and --browsers=3 sets the browser count; opening through a link turns
                // AutoRun on.
                CmdArguments.Initialize(new[] { Path.Combine(Path.GetTempPath(), "Shop", "Shop.hss") + "?city=Oslo%20Sentrum&--browsers=3" });
                Assert.Null(CmdArguments.ParseError);
                Assert.Equal("hss", CmdArguments.Extension);
                Assert.Equal(Path.Combine(Path.GetTempPath(), "Shop", "Shop.hss"), CmdArguments.FileName);
                Assert.Equal(3, CmdArguments.Browsers.Value);
                Assert.True(CmdArguments.AutoRun);
                // The link's city overrides the default's Rome, while page, absent from the link,
                // falls back to the default "2".
                var settings = new ProjectSettings();
                settings.DefaultArgument = "city=Rome&page=2";
                Assert.Equal("Oslo Sentrum", settings.GetArgument("city"));
                Assert.Equal("2", settings.GetArgument("page"));
            });
        }

        [Fact]
        public void CommandLineReadsSwitchesAndReportsMissingProject()
        {
            Isolated.Run(() =>
            {
                // The relative project name is resolved against the given folder. A browsers value
                // that is not a number gives 0, --edit sets Edit, and a bare name=value becomes a
                // user argument; without a link AutoRun stays false.
                CmdArguments.InitializeCommands(new[] { "Shop.hss", "--browsers=x", "--edit", "city=Oslo" }, Path.GetTempPath());
                Assert.Equal(Path.Combine(Path.GetTempPath(), "Shop.hss"), CmdArguments.FileName);
                Assert.Equal(0, CmdArguments.Browsers.Value);
                Assert.True(CmdArguments.Edit.Value);
                Assert.False(CmdArguments.AutoRun);
                Assert.Equal("Oslo", CmdArguments.UserArguments["city"]);
            });
            Isolated.Run(() =>
            {
                // An empty argument list sets ParseError instead of throwing.
                CmdArguments.InitializeCommands(new string[0], Path.GetTempPath());
                Assert.StartsWith("A project name or verb must be provided.", CmdArguments.ParseError.Message);
            });
        }

        [Fact]
        public void LogIsWrittenToItsTableAndReadBack()
        {
            var folder = Isolated.NewHome();
            using (var database = new SqliteDatabase(Path.Combine(folder, "Data.sqlite")))
            {
                // The log writes to the `^log` table of the given database.
                var log = new DatabaseLog(database, folder);
                var statuses = new List<string>();
                log.StatusChanged += (s, e) => statuses.Add(e.Status);
                // A multi-line message is split: the first line becomes a top row, and each
                // further line becomes a child row whose parent is the first row's id.
                log.GlobalLog(LogType.Error, "Failed", "first line\r\nsecond line");
                // A browser message is prefixed with its browser number and " | ". It raises no
                // StatusChanged, since only the two GlobalLog statuses are seen.
                log.Log(LogType.Info, 2, null, "from browser");
                // A null text still gives a row, with empty text, and still reports its status.
                log.GlobalLog(LogType.Info, "Started", null);
                var rows = database.ExecuteReadonlyEnumerable("select id, parent, type, text from `^log` order by id",
                    r => $"{r.GetValue(0)}|{r.GetValue(1)}|{r.GetValue(2)}|{r.GetValue(3)}").ToList();
                // The type column stores Error as 5 and Info as 1; rows without a parent have an
                // empty parent column.
                Assert.Equal(new[] { "1||5|first line", "2|1|5|second line", "3||1|2 | from browser", "4||1|" }, rows);
                Assert.Equal(new[] { "Failed", "Started" }, statuses);
                // Clear deletes every row from the table.
                log.Clear();
                Assert.Equal(0L, database.ExecuteReadonlyScalar("select count() from `^log`"));
            }
            Directory.Delete(folder, true);
        }
    }
}
