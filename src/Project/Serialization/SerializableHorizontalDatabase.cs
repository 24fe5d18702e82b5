/*
 * Keeps only the schema of a HorizontalDatabase in the project data. The records live in a SQLite
 * file whose path is supplied when loading. Deserialize opens or creates that file, rebuilds the
 * schema, and loads items against it.
 */
using CefSharpScraper.Data;
using System;
using System.IO;
using TreeLanguage.Core.Cache;
using Utilities;

namespace CefSharpScraper.Project.Serialization
{
    public class SerializableHorizontalDatabase
    {
        /// <summary>
        /// Empty uses an object schema with no members. It is built in the static constructor
        /// because producing its schema needs a method call.
        /// </summary>
        public static readonly SerializableHorizontalDatabase Empty;

        static SerializableHorizontalDatabase()
        {
            Empty = new SerializableHorizontalDatabase();
            Empty.Schema = SerializableUniversalType.Serialize(new UniversalObjectType(Array.Empty<UniversalObjectMember>()));
        }

        public SerializableUniversalType Schema;

        public static SerializableHorizontalDatabase Serialize(HorizontalDatabase source) => new SerializableHorizontalDatabase
        {
            Schema = SerializableUniversalType.Serialize(source.Schema)
        };

        public HorizontalDatabase Deserialize(string databasePath, bool readOnly, out bool wasNew)
        {
            // The file's existence is checked before opening it, so wasNew reflects the state
            // before this call. Opening read-only with no existing file is refused.
            wasNew = !File.Exists(databasePath);
            if (readOnly && wasNew)
                throw new Exception("Can't create database on readonly mode.");

            var sqlDb = new SqliteDatabase(databasePath, readOnly);
            // SetupAutoCompress runs only for a file that did not exist before, and it runs
            // through ExceptionExtensions.LogException.
            if (wasNew) ExceptionExtensions.LogException(() => sqlDb.SetupAutoCompress());

            var db = new HorizontalDatabase(sqlDb, true);

            // If anything fails after the database is constructed, it is disposed and the
            // exception rethrown. The caller owns the returned database only on success. A schema
            // mismatch is rethrown with a message explaining that the file belongs to another
            // project.
            try
            {
                var schema = (UniversalObjectType)this.Schema.Deserialize();
                try
                {
                    db.LoadItems(wasNew, schema);
                    return db;
                }
                catch (DatabaseSchemaException e)
                {
                    throw new DatabaseSchemaException("The database file in this folder doesn't belong to this project. To generate a new database, place the project file in an empty folder and reload it.", e);
                }
            }
            catch { db.Dispose(); throw; }
        }
    }
}
