/*
 * Lets environment commands save and restore the items in each of a scraper project's editable
 * sets. The constructor hands the project's environment manager and a table of named persistent
 * sets to the base class. Each entry wraps one project set with a serializer, which turns an item
 * into a named serializable form, and a deserializer, which rebuilds the item from that form.
 * Database items can be serialized, but they cannot be restored or edited.
 */
using CefSharpScraper.Project;
using CefSharpScraper.Project.Inputs;
using CefSharpScraper.Project.Serialization;
using CefSharpScraper.TextManipulation;
using System;
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core;
using TreeLanguage.Core.Cache;
using TreeLanguage.Parsing;
using Utilities;

namespace CefSharpScraper.Forms.Persistence
{
	public class ProjectCommandable : EnvironmentCommandable<INamed, SerializedProjectSetItem>
	{
		public ProjectCommandable(ScraperProject project) 
			: base(project.EnvManager, project.EnvManager, CreatePersistents(project))
		{
		}

		/// <summary>
		/// Each entry is keyed by a fixed set name, such as "Kinds" or "Scripts".
		/// </summary>
		static IReadOnlyDictionary<string, IPersistentSet<INamed, SerializedProjectSetItem>> CreatePersistents(ScraperProject project)
		{
			var dict = new Dictionary<string, IPersistentSet<INamed, SerializedProjectSetItem>>
			{
				["Kinds"] = CastPersistent(project.Kinds, (kind => SerializableNamedPair.Create(kind.Name, kind.SortJSON())), pair => new NamedKind(pair.Name, pair.Value)),
			};

			dict["Extractors"] = CastPersistent(project.Extractors, SerializableGatherer.Serialize, ser => ser.Deserialize());
			dict["Scripts"] = CastPersistent(project.Scripts, s => SerializableNamedPair.Create(s.Name, s.Code), p => new Script(p.Name, p.Value));
			dict["TextGatherers"] = CastPersistent(project.TextGatherers, SerializableTextGatherer.Serialize, s => s.Deserialize());
			dict["Queries"] = CastPersistent(project.Queries, SerializableQuery.Serialize, s => s.Deserialize());
			dict["JsonReaders"] = CastPersistent(project.JsonReaders, r => SerializableNamedPair.Create(r.Name, r.Schema), p => new JsonInputItem(p.Name, p.Value));
			dict["AjaxReaders"] = CastPersistent(project.AjaxReaders, r => SerializableNamedPair.Create(r.Name, r.Schema), p => new AjaxInputItem(p.Name, p.Value));

			// Only the name and source code are stored, so restoring an assignment recompiles that
			// code with the project's assignment generator.
			dict["Assignments"] = CastPersistent(project.AssignmentElements, a => SerializableNamedPair.Create(a.Name, a.Code), p => 
				LambdaCompiler.CompileAssignment(project.Assignments.Generator, p.Value));

			// The database is wrapped as an editable set only so it fits the same table; every
			// add, remove or change made through this wrapper throws.
			var database = project.Database.Items.ToEditable(item => { throw new NotSupportedException("Cannot undo this action."); }, item => { throw new NotSupportedException("Cannot undo this action."); },
				(item, _) => { throw new NotSupportedException("Cannot undo this action."); });
			dict["Database"] = CastPersistent(database, 
				// serialize
				elem => new SerializableObjectMember
				{
					Name = elem.Name,
					Type = SerializableUniversalType.Serialize(elem.UniversalType)
				}, 
				// deserialize
				ser => { throw new NotSupportedException("Cannot restore a database item");  }
				);


			return dict;
		}

		/// <summary>
		/// The deserializer casts Data back to S, so this works only for data that the matching
		/// serializer produced.
		/// </summary>
		static IPersistentSet<INamed, SerializedProjectSetItem> CastPersistent<T, S>(IEditableSet<T> set, Func<T, S> serialize, Func<S, T> deserializeNew) 
			where T : class, INamed
			where S : INamed
		{
			return set.Cast<T, INamed>().ToPersistent(arg => new SerializedProjectSetItem { Data = serialize((T)arg) }, arg => deserializeNew((S)arg.Data));
		}
		
	}
}
