/*
 * Loads, holds and saves a scraping project: a serialized project record is turned into term
 * pages, several named databases (kinds, extractors, kind gatherers, scripts, queries, JSON and
 * AJAX readers, text gatherers) and a SQLite-backed horizontal database, all sharing one
 * EnvironmentManager. The constructor upgrades the record, builds everything inside one
 * environment transaction, then wires change events to HasChanges and locks the project file. Save
 * briefly releases that lock so the XML can be written, relocks it, then saves the database. Load
 * checks extensions, code and signature before constructing, and Dispose releases the database and
 * the lock.
 */
using CefSharpScraper.Data;
using CefSharpScraper.LambdaExtensions;
using CefSharpScraper.Lambda;
using CefSharpScraper.Project;
using CefSharpScraper.Project.Inputs;
using CefSharpScraper.Project.Serialization;
using CefSharpScraper.TextManipulation;
using CefSharpShared.Utils;
using HeliumExtensionsCore;
using LambdaGUI;
using LambdaGUI.Lambda;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography.X509Certificates;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Parsing;
using Utilities;
using static Utilities.Enumerables;

namespace CefSharpScraper.Project
{
	public class ScraperProject : ILambdaProject, IDisposable
	{
		public const string DATA_MODULE = "Data";
		public const string QUERY_MODULE = "Query";

		public TreeLanguage.Core.EnvironmentManager EnvManager { get; }
		public TreeLanguage.Core.EnvironmentManager.Page<ICodedTopElement> Assignments { get; }

		public TextGathererDatabase TextGatherers { get; }

		/// <summary>
		/// Guards Dispose so that a second call does not reach UnlockProjectFile, which throws once
		/// FileLock is null.
		/// </summary>
		bool _Disposed = false;
		private readonly HorizontalDatabase _HorizontalDatabase;

		public readonly IProperty<ICountable<UrlPattern>> BlockListProperty;

		public readonly ProjectSettings Settings;

		public readonly IProperty<string> DynamicInjectProperty;

		public readonly DatabaseLog Log;

		public LambdaDatabase<HorizontalDatabaseItem> Database { get; }

		public TreeLanguage.Core.EnvironmentManager.Page<ICodedTopElement> Code { get; }

		public KindDatabase Kinds { get; }

		public ExtractorDatabase Extractors { get; }

		public KindGatherers KindGatherers { get; }

		public ScriptDatabase Scripts { get; }

		public FunctionDatabase<QueryInputItem> Queries { get; }

		public FunctionDatabase<JsonInputItem> JsonReaders { get; }

		public FunctionDatabase<AjaxInputItem> AjaxReaders { get; }

		public bool ReadOnly { get; }

		public string FolderPath { get; private set; }
		public string ProjectName { get; private set; }

		/// <summary>
		/// The raw database underneath the horizontal database that Database and Log also use.
		/// </summary>
		public ISpecificDatabase SpecificDatabase => _HorizontalDatabase.Database;

		/// <summary>
		/// For example, ProjectName "Shop" in folder "Work" gives Work/Shop.hss, because
		/// ChangeExtension adds or replaces the extension.
		/// </summary>
		public string ProjectFilePath => GetProjectFilePath(FolderPath, ProjectName);

		public string DatabaseFilePath => GetDatabaseFilePath(FolderPath);

		public string DownloadsPath => GetDownloadsPath(FolderPath);

		public string ErrorDataPath => GetErrorDataPath(FolderPath);

		public string ExportsPath => GetExportsPath(FolderPath);

		public string OutputFilesPath => GetOutputFilesPath(FolderPath);

		/// <summary>
		/// Set by OnChanged from the events wired at the end of construction; cleared after
		/// construction and after Save.
		/// </summary>
		public bool HasChanges { get; private set; }
		/// <summary>
		/// Only the protected constructor sets this to true; projects from Load are never new.
		/// </summary>
		public bool IsNew { get; }

		public IEditableSet<IAssignmentElement> AssignmentElements
			=> Utilities.ObservableSet.Cast<ICodedTopElement, IAssignmentElement>(Assignments);

		public string DynamicInject
		{
			get => DynamicInjectProperty.Value;
			set => DynamicInjectProperty.Value = value;
		}

		IUniversalDatabase<DatabaseElement> ILambdaProject.Database => Database;

		public ICountable<UrlPattern> BlockList
		{
			get => BlockListProperty.Value;
			set => BlockListProperty.Value = value;
		}

		/// <summary>
		/// Held open for the project's lifetime when not read-only; FileShare.Read lets other
		/// processes read the file but not write it.
		/// </summary>
		private FileStream FileLock;

		/// <summary>
		/// databaseWasNew comes from deserializing the horizontal database and reports whether its
		/// file had to be created.
		/// </summary>
		private ScraperProject(string folderPath, string projectName, SerializableProjectData serializedProject, bool readOnly, out bool databaseWasNew)
		{
			FolderPath = folderPath;
			ProjectName = projectName;
			ReadOnly = readOnly;

			try
			{
				// Any ProductOutOfDateException from the upgrade is rethrown with a message the
				// user can act on.
				serializedProject.Upgrade();
			}
			catch (ProductOutOfDateException)
			{
				throw new ProductOutOfDateException("This project was created for a newer version of Helium Scraper. Please update Helium Scraper to the latest version and try again.");
			}

			try
			{
				EnvManager = new TreeLanguage.Core.EnvironmentManager(HeliumCoreEnvironment.Instance);
				Assignments = new TreeLanguage.Core.EnvironmentManager.Page<ICodedTopElement>(UserTermSource.Instance, EnvManager);
				Code = new TreeLanguage.Core.EnvironmentManager.Page<ICodedTopElement>(InternalTermSource.Instance, EnvManager);

				// DatabaseFilePath is built from FolderPath, so FolderPath has to be assigned
				// before this line.
				_HorizontalDatabase = serializedProject.HorizontalDatabase.Deserialize(DatabaseFilePath, readOnly, out databaseWasNew);

				// Starts empty; the stored value is assigned near the end of the transaction, and
				// one of these callbacks calls OnChanged.
				DynamicInjectProperty = Property.FromValue("", _ => { }, _ => OnChanged());
				BlockListProperty = Property.FromValue(UrlPattern.SafeParse(serializedProject.BlockList), _ => { }, _ => OnChanged());

				// The log is stored in the same database as the scraped data, with error data
				// under ErrorDataPath.
				Log = new DatabaseLog(_HorizontalDatabase.Database, ErrorDataPath, "^log");

				// Disable some events in this block
				using (var transaction = EnvManager.CreateTransaction())
				{
					// Add extension built-ins and assignments
					foreach (var ext in ExtensionManager.LambdaExtensions.Values)
					{
						// Each extension's built-ins and assignments go onto a new internal page
						// of the shared environment; the page object itself is not kept.
						new TreeLanguage.Core.EnvironmentManager.Page<ITopElement>(InternalTermSource.Instance, EnvManager).AddElements(
							ext.BuiltIns.Cast<ITopElement>().Concat(ext.Assignments));
					}

					Kinds = new KindDatabase(EnvManager,
						serializedProject.Kinds.Select(k => new NamedKind(k.Name, k.Value)));

					Extractors = new ExtractorDatabase(EnvManager,
						serializedProject.Extractors.Select(e => new Gatherer(e.Name, e.Value, e.Visible, e.Locked)));

					KindGatherers = new KindGatherers(serializedProject.KindGatherers.Select(g => new Gatherer(g.Name, g.Value, g.Visible, g.Locked)));

					Scripts = new ScriptDatabase(EnvManager,
						serializedProject.Scripts.Select(s => new Script(s.Name, s.Value)));

					// The "Data." prefix is DATA_MODULE followed by a dot, matching the "Query."
					// prefix built from QUERY_MODULE below.
					Database = new LambdaDatabase<HorizontalDatabaseItem>("Data.", EnvManager, HeliumConverter.AutoParallel, _HorizontalDatabase);

					Queries = new FunctionDatabase<QueryInputItem>(QUERY_MODULE + ".", HeliumConverter.AutoParallel,
							InternalTermSource.Instance, EnvManager, serializedProject.Queries.Select(q => q.Deserialize()));

					JsonReaders = new FunctionDatabase<JsonInputItem>("Parse.", HeliumConverter.Instance,
							InternalTermSource.Instance, EnvManager, serializedProject.JsonReaders.Select(r => new JsonInputItem(r.Name, r.Value)));

					AjaxReaders = new FunctionDatabase<AjaxInputItem>("Ajax.", HeliumConverter.Instance,
								InternalTermSource.Instance, EnvManager, serializedProject.AjaxReaders.Select(r => new AjaxInputItem(r.Name, r.Value)));

					Settings = new ProjectSettings();
					// Copying keeps this instance as the one whose PropertyChanged event is hooked
					// below.
					Settings.CopyFrom(serializedProject.Settings);

					Code.AddElements(SerializableCodedTopElements.Deserialize(InternalTermSource.Generator, serializedProject.Code));

					TextGatherers = new TextGathererDatabase(EnvManager, serializedProject.TextGatherers.Select(tg => tg.Deserialize()));

					Assignments.AddElements(SerializableCodedTopElements.Deserialize(
						UserTermSource.Generator, serializedProject.Assignments));

					DynamicInject = serializedProject.DynamicInject;

					transaction.Commit();
				}

				// Events are hooked only after the transaction, and HasChanges is reset afterwards
				// because setting DynamicInject above may already have set it.
				_HorizontalDatabase.Database.DatabaseUpdate += (s, e) => OnChanged();
				EnvManager.SetChanged += (s, e) => OnChanged();
				Settings.PropertyChanged += (s, e) => OnChanged();
				KindGatherers.SetChanged += (s, e) => OnChanged();
				HasChanges = false;

				// Locking is the last step; if it fails, for example because another writer holds
				// the file, the catch below disposes the database.
				LockProjectFile();
			}
			catch
			{
				// The null check covers failures that happen before the horizontal database was
				// assigned.
				_HorizontalDatabase?.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Builds a new project from empty data, so SetDefaultValues finds no kinds and does not
		/// throw.
		/// </summary>
		protected ScraperProject(string folderPath, string projectName, out bool databaseWasNew)
			: this(folderPath, projectName, SerializableProjectData.Empty, false, out databaseWasNew)
		{
			SetDefaultValues();

			HasChanges = false;
			IsNew = true;
		}

		/// <summary>
		/// Releases this instance's own lock so the file can be rewritten, and returns a disposable
		/// that relocks it; a second call before that disposal throws because the file is already
		/// unlocked.
		/// </summary>
		public IDisposable GetWritePermission()
		{
			if (ReadOnly)
				throw new InvalidOperationException("Cannot write to project on readonly mode.");

			UnlockProjectFile();
			return new ExplicitDisposable(LockProjectFile);
		}

		/// <summary>
		/// Does nothing in read-only mode; otherwise it throws if a lock is already held.
		/// </summary>
		private void LockProjectFile()
		{
			if (!ReadOnly)
			{
				if (FileLock != null)
					throw new InvalidOperationException("Project file is already locked.");

				// OpenOrCreate creates an empty project file if none exists yet.
				FileLock = new FileStream(ProjectFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
			}
		}

		private void UnlockProjectFile()
		{
			if (!ReadOnly)
			{
				// Like LockProjectFile, this is a no-op in read-only mode.
				if (FileLock == null)
					throw new InvalidOperationException("Project file is not locked.");

				FileLock.Dispose();
				FileLock = null;
			}
		}

		private void OnChanged()
		{
			this.HasChanges = true;
		}

		/// <summary>
		/// Every collection is sorted by name or code, so the same project always serializes in the
		/// same order whatever the in-memory order is.
		/// </summary>
		private SerializableScraperProject Serialize(X509Certificate2 signingCertificate)
		{
			var s = new SerializableScraperProject
			{
				Version = HeliumExtensionsCore.ApiVersion.Number,

				// Save code

				// Assignments
				Assignments = SerializableCodedTopElements.Serialize(
					from element in this.Assignments.TopElements
					orderby element.Code
					select element),

				// Text Gatherers
				TextGatherers = (
					from t in this.TextGatherers
					orderby t.Name
					select t)
					.Select(CefSharpScraper.Project.Serialization.SerializableTextGatherer.Serialize).ToList(),

				// Generators
				Code = SerializableCodedTopElements.Serialize(
					from element in this.Code.TopElements
					orderby element.Code
					select element),
				
				// Data
				HorizontalDatabase = SerializableHorizontalDatabase.Serialize(_HorizontalDatabase),

				// Kinds
				Kinds = (from x in this.Kinds
						 let pair = new SerializableNamedPair<string> { Name = x.Name, Value = x.Json }
						 orderby pair.Name
						 select pair).ToList(),

				// Extractors
				Extractors = (from x in this.Extractors
							  select new SerializableGatherer { Name = x.Name, Value = x.Code, Visible = x.Visible, Locked = x.Locked }
							into pair
							  orderby pair.Name
							  select pair).ToList(),

				// Kind Gatherers
				KindGatherers = (from x in this.KindGatherers
								 select new SerializableGatherer { Name = x.Name, Value = x.Code, Visible = x.Visible, Locked = x.Locked }
							into pair
								 orderby pair.Name
								 select pair).ToList(),

				// Scripts
				Scripts = (from x in this.Scripts
						   select new SerializableNamedPair<string> { Name = x.Name, Value = x.Code }
							into pair
						   orderby pair.Name
						   select pair).ToList(),

				// Queries
				Queries = (from x in this.Queries
						   let pair = CefSharpScraper.Project.Serialization.SerializableQuery.Serialize(x)
						   orderby pair.Name
						   select pair).ToList(),

				// JSON Readers
				JsonReaders = (from x in this.JsonReaders
							   let pair = SerializableNamedPair.Create<string>(x.Name, x.Schema)
							   orderby pair.Name
							   select pair).ToList(),

				// AJAX Readers
				AjaxReaders = (from x in this.AjaxReaders
							   let pair = SerializableNamedPair.Create<string>(x.Name, x.Schema)
							   orderby pair.Name
							   select pair).ToList(),

				// Save settings
				Settings = this.Settings,

				// Save Block List
				BlockList = UrlPattern.Lines(this.BlockList),

				// Save Dynamic Inject
				DynamicInject = this.DynamicInject,

				// Save used extensions
				Extensions = FindUsedExtensions()
			};
			
			// Runs only after all fields are filled, and any signature is assigned after it.
			s.AssignProjectCode();

			if (signingCertificate != null)
			{
				s.AssignSignature(signingCertificate);
			}

			return s;
		}

		/// <summary>
		/// Collects the module of every global variable used anywhere in the assignments and keeps
		/// those that belong to a loaded extension. For example, globals from an extension module
		/// and from a module with no loaded extension yield one RequiredExtension. Returns null
		/// rather than an empty array when none are found.
		/// </summary>
		private RequiredExtension[] FindUsedExtensions()
		{
			var usedModules = new HashSet<string>();

			// Gather modules of all external global variables we're using in the code.
			foreach (var term in this.AssignmentElements.SelectMany(a => a.Descendants()))
			{
				if (term is IVariableTerm v && v.IsGlobal)
				{
					var module = v.FullName.Value.Module.ElseNull();

					if (module != null)
						usedModules.Add(module);
				}
			}

			// Translate module names to full extension data. This also removes internal variables.
			var manifestsByModule = ExtensionManager.LambdaExtensions.Values.ToDictionary(ex => ex.Extension.Context.Manifest.Module,
																						  ex => ex.Extension.Context.Manifest);

			var extensions = usedModules.SelectMany(m => manifestsByModule.TryGetValue(m, out var manifest) ?
												   new[] { new RequiredExtension(manifest) } :
												   Enumerable.Empty<RequiredExtension>()).ToArray();

			if (extensions.Length == 0)
				return null;

			return extensions;
		}

		public static string GetOutputFilesPath(string folder) => Path.Combine(folder, "OutputFiles");

		public static string GetExportsPath(string folder) => Path.Combine(folder, "Exports");

		public static string GetDownloadsPath(string folder) => Path.Combine(folder, "Downloads");

		public static string GetErrorDataPath(string folder) => Path.Combine(folder, "ErrorData");

		public static string GetProjectFilePath(string folderPath, string projectName) => Path.Combine(folderPath, Path.ChangeExtension(projectName, "hss"));

		public static string GetDatabaseFilePath(string folderPath) => Path.Combine(folderPath, "Data.sqlite");

		private static IReadOnlyDictionary<string, string> ReadBuiltInExtractors(string folder)
		{
			// In the designer no files are read. Otherwise the folder is in the program's folder,
			// and each file name without .js becomes the key.
			if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
				return Directory.EnumerateFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Project/" + folder), "*.js", SearchOption.TopDirectoryOnly).ToDictionary(name => Path.GetFileNameWithoutExtension(name), name => File.ReadAllText(name));
			else
				return new Dictionary<string, string>();
		}

		/// <summary>
		/// Yields two paths: the .hss project file and Data.sqlite in the same folder.
		/// </summary>
		public static IEnumerable<string> GetProjectFiles(string folder, string name)
		{
			yield return GetProjectFilePath(folder, name);
			yield return GetDatabaseFilePath(folder);
		}

		/// <summary>
		/// Fills a fresh project from files in the program's Project folder and throws if kinds
		/// already exist. Extractors from OffExtractors are hidden and those from OnExtractors
		/// visible, all locked; filters become hidden, locked kind gatherers. Ends by adding the
		/// assignment "Main = { ? }".
		/// </summary>
		public void SetDefaultValues()
		{
			if (this.Kinds.Any())
				throw new InvalidOperationException("Kinds are not empty.");

			Settings.SetDefaultValues();

			this.DynamicInject = "";

			this.Extractors.Clear();
			this.KindGatherers.Clear();

			foreach (var pair in Enumerables.Concat(
				ReadBuiltInExtractors("OffExtractors").Select(p => (p, false)),
				ReadBuiltInExtractors("OnExtractors").Select(p => (p, true))))
			{
				// Gatherer takes name, code, visible and locked in that order, as in the
				// constructor.
				this.Extractors.Add(new Gatherer(pair.p.Key, pair.p.Value, pair.Item2, true));
			}

			foreach (var pair in ReadBuiltInExtractors("Filters"))
				this.KindGatherers.Add(new Gatherer(pair.Key, pair.Value, false, true));

			// Parse is used here, while loading uses SafeParse.
			this.BlockList = UrlPattern.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Project/DefaultBlockList.txt")));

			this.Assignments.Add(CreateDefaultAssignment("Main"));
		}

		public static IAssignmentElement CreateDefaultAssignment(string name)
		{
			return LambdaCompiler.CompileAssignment(UserTermSource.Generator, name + " = { ? }");
		}

		/// <summary>
		/// The XML file is written while the write permission is held; the database is saved after
		/// the file lock has been taken again.
		/// </summary>
		public void Save(X509Certificate2 signingCertificate = null)
		{
			if (ReadOnly)
				throw new InvalidOperationException("Cannot save a project on readonly mode.");

			using (GetWritePermission())
				Utilities.SafeXmlSerializer.Serialize(Serialize(signingCertificate), ProjectFilePath);

			_HorizontalDatabase.Save();
			HasChanges = false;
		}

		/// <summary>The number of browsers the project runs at once.</summary>
		public int Parallel => Math.Min(Settings.MaxBrowsers, CmdArguments.Browsers.Value > 0 ? CmdArguments.Browsers.Value : UserSettings.Current.BrowserCount);

		/// <summary>The text of the file of that name in the project's folder; null when there is none.</summary>
		public string GetResource(string name)
		{
			var path = Path.Combine(FolderPath, name);
			return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
		}

		/// <summary>The attributes of a premade global; no global of this build comes from a premade.</summary>
		public IMaybe<string> GetPremadeAttributesJSON(string name) => Maybe.Nothing<string>();

		public static ScraperProject Create(string folderPath, string projectName)
		{
			var project = new ScraperProject(folderPath, projectName, out var _);
			project.Save();

			return project;
		}

		/// <summary>
		/// A path such as Work/Shop.hss gives folder Work and name Shop. Missing extensions are
		/// only reported through the callback, and loading continues. With a null openOnBadCode no
		/// checks run; otherwise the project opens when the code is valid, or the signature is
		/// valid, or the callback agrees, and it is asked only when both checks fail.
		/// </summary>
		public static ScraperProject Load(string fullPath, bool readOnly, Func<bool> openOnBadCode, Action<MissingExtensionsException> alertOnMissingExtensions, out bool databaseWasNew)
		{
			string folderPath = Path.GetDirectoryName(fullPath);
			string projectName = Path.GetFileNameWithoutExtension(fullPath);

			var serializedProject = Utilities.SafeXmlSerializer.Deserialize<SerializableScraperProject>(fullPath);

			if (alertOnMissingExtensions != null)
			{
				var missingExtensions = GetMissingExtensions(serializedProject);
				if (missingExtensions != null && missingExtensions.Count > 0)
					alertOnMissingExtensions(new MissingExtensionsException(missingExtensions));
			}

			if (openOnBadCode == null || serializedProject.ValidateProjectCode() || serializedProject.ValidateSignature() || openOnBadCode())
			{
				var ret = new ScraperProject(folderPath, projectName, serializedProject, readOnly, out databaseWasNew);
				// A database created during loading is saved at once.
				if (databaseWasNew)
					ret._HorizontalDatabase.Save();
				return ret;
			}
			else
			{
				// No project is returned when the user declines to open bad code, and
				// databaseWasNew is then false.
				databaseWasNew = false;
				return null;
			}
		}

		/// <summary>
		/// Returns null, not an empty list, when nothing is missing.
		/// </summary>
		private static List<RequiredExtension> GetMissingExtensions(SerializableScraperProject serializedProject)
		{
			if (serializedProject.Extensions != null && serializedProject.Extensions.Length > 0)
			{
				var missingExtensions = serializedProject.Extensions.Where(ExtensionIsMissing).ToList();
				if (missingExtensions.Count > 0)
					return missingExtensions;
			}
			return null;
		}

		/// <summary>
		/// Missing when no extension with that Guid is loaded or the loaded one is older in major
		/// or minor version. For example, required 2.3 against loaded 2.1 is missing, while against
		/// 3.0 it is not. Build and revision numbers are ignored, and a version that fails to parse
		/// counts as present.
		/// </summary>
		private static bool ExtensionIsMissing(RequiredExtension requiredExtension)
		{
			if (!ExtensionManager.LambdaExtensions.TryGetValue(requiredExtension.Guid, out var extension))
				return true;

			Version requiredVersion, loadedVersion;

			if (Version.TryParse(requiredExtension.Version, out requiredVersion) && Version.TryParse(extension.Extension.Context.Manifest.Version, out loadedVersion))
			{
				if (requiredVersion.Major > loadedVersion.Major)
					return true;

				if (requiredVersion.Major == loadedVersion.Major && requiredVersion.Minor > loadedVersion.Minor)
					return true;
			}

			return false;
		}

		/// <summary>
		/// With disposing false the database is left alone, but the file lock is still released.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_Disposed)
			{
				if (disposing)
					_HorizontalDatabase.Dispose();

				UnlockProjectFile();

				_Disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
	}
}
