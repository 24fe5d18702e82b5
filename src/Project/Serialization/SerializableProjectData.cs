/*
 * Root XML data of a project: coded assignments and code, text gatherers, database schema, named
 * gatherers, scripts and readers, queries, settings and extensions. Empty supplies default values
 * stamped with the current ApiVersion. Upgrade moves older saved data to the current version
 * through CodeUpgrader, passing it two callbacks. UpdateCode rewrites code and assignments with a
 * replacer, and CustomUpdate applies per-version data migrations looked up in Upgrades.
 */
using CefSharpScraper.TextManipulation;
using HeliumExtensionsCore;
using System;
using System.Collections.Generic;
using System.Linq;
using CefSharpShared;
using TreeLanguage.Core;
using TreeLanguage.Core.TypeChecking;
using Utilities;

namespace CefSharpScraper.Project.Serialization
{
    public class SerializableProjectData
    {
        public int Version { get; set; }
        public SerializableCodedTopElements Assignments { get; set; }
        public List<SerializableTextGatherer> TextGatherers { get; set; }
        public SerializableCodedTopElements Code { get; set; }
        public SerializableHorizontalDatabase HorizontalDatabase { get; set; }
        public List<SerializableNamedPair<string>> Kinds { get; set; }
        public List<SerializableGatherer> Extractors { get; set; }
        public List<SerializableGatherer> KindGatherers { get; set; }
        public List<SerializableNamedPair<string>> Scripts { get; set; }
        public List<SerializableQuery> Queries { get; set; }
        public List<SerializableNamedPair<string>> JsonReaders { get; set; }
        public List<SerializableNamedPair<string>> AjaxReaders { get; set; }
        public ProjectSettings Settings { get; set; }
        public string BlockList { get; set; }
        public string DynamicInject{ get; set; }

        public RequiredExtension[] Extensions { get; set; }

        public static readonly SerializableProjectData Empty;
        /// <summary>
        /// Indexed by the version being upgraded from, so valid indices are 0 to ApiVersion.Number
        /// - 1. Most slots stay null, meaning no data change for that step. For example,
        /// Upgrades[8] runs when moving from 8 to 9.
        /// </summary>
        static private readonly Action<SerializableProjectData>[] Upgrades = new Action<SerializableProjectData>[ApiVersion.Number];
        static SerializableProjectData()
        {
            Empty = new SerializableProjectData();

            Empty.Version = ApiVersion.Number;

            Empty.Assignments = SerializableCodedTopElements.Empty;
            Empty.TextGatherers = new List<SerializableTextGatherer>();
            Empty.Code = SerializableCodedTopElements.Empty;
            Empty.HorizontalDatabase = SerializableHorizontalDatabase.Empty;
            Empty.Kinds = new List<SerializableNamedPair<string>>();
            Empty.Extractors = new List<SerializableGatherer>();
            Empty.KindGatherers = new List<SerializableGatherer>();
            Empty.Scripts = new List<SerializableNamedPair<string>>();
            Empty.Queries = new List<SerializableQuery>();
            Empty.JsonReaders = new List<SerializableNamedPair<string>>();
            Empty.AjaxReaders = new List<SerializableNamedPair<string>>();
            Empty.BlockList = null;
            Empty.Settings = new ProjectSettings();
            Empty.DynamicInject = "";
            Empty.Extensions = null;

            // Data upgraded from version 8 gets an empty text gatherer list in place of whatever
            // was loaded.
            Upgrades[8] = (serializedProject) => // 8-9
            {
                serializedProject.TextGatherers = new List<SerializableTextGatherer>();
            };
            Upgrades[21] = (sp) => // 21-22
            {
                // Maps the old boolean flag onto the enum: true becomes BlockAndExtract, and false
                // becomes Nothing.
                sp.Settings.ImageHandling = sp.Settings.BlockImages ? ImageHandling.BlockAndExtract : ImageHandling.Nothing;
            };
            Upgrades[24] = (sp) => // 24-25
            {
                // Stores the browser size as the string form of a BrowserSize, choosing
                // Synchronize or Default from the old flag.
                sp.Settings.BrowsersSize = new BrowserSize { Mode = sp.Settings.SynchronizeSizes ? BrowserSizeMode.Synchronize : BrowserSizeMode.Default }.ToString();
            };
        }

        /// <summary>
        /// Round-trips the code: it compiles the text into elements, replaces within each element,
        /// then joins them back into text.
        /// </summary>
        private static SerializableCodedTopElements ReplaceGlobals(SerializableCodedTopElements code, CodeReplacer replace)
        {
            return SerializableCodedTopElements.Serialize(SerializableCodedTopElements.Deserialize(LambdaGUI.Lambda.UserTermSource.Generator, code).Select(ass =>
            {
                return (ICodedTopElement)CodedElementGenerator.Replace(LambdaGUI.Lambda.UserTermSource.Generator, ass, replace.Invoke);
            }));
        }

        private void UpdateCode(CodeReplacer codeReplacer)
        {
            this.Code = ReplaceGlobals(this.Code, codeReplacer);
            this.Assignments = ReplaceGlobals(this.Assignments, codeReplacer);
        }

        private void CustomUpdate(int oldVersion, int newVersion)
        {
            // A null slot means that version step needs no data migration, and the
            // null-conditional skips it.
            Upgrades[oldVersion]?.Invoke(this);
        }

        /// <summary>
        /// The version returned by CodeUpgrader is stored back, so a repeated call starts from the
        /// upgraded version.
        /// </summary>
        public void Upgrade() => this.Version = CodeUpgrader.Upgrade(this.Version, this.UpdateCode, this.CustomUpdate);
    }
}
