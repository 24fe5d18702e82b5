/*
 * Holds the options for JSON schema inference and loads or saves them as XML through
 * SafeXmlSerializer. Wrapping is stored only as DoNotWrapObjects. WrapObjects is its negation,
 * shown in property grids but excluded from XML, so a fresh instance wraps objects.
 */
using LambdaGUI;
using System;
using System.IO;
using Utilities;

namespace CefSharpScraper.Utils
{
    public class JsonSchemaInferenceSettings
    {
        /// <summary>
        /// A fresh instance has false here, which means wrapping is on.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public bool DoNotWrapObjects { get; set; }

        [Obsolete]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DisplayName("Add Optionals")]
        [System.ComponentModel.Description("Whether to convert non-required, non-array object properties to array.")]
        public bool AddOptionals { get; set; }

        [Obsolete]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DisplayName("Force Array")]
        [System.ComponentModel.Description("Whether the top type should always be an array.")]
        public bool ForceList { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        [System.ComponentModel.DisplayName("Wrap Objects")]
        [System.ComponentModel.Description("Whether to convert objects into arrays or objects.")]
        public bool WrapObjects { get { return !DoNotWrapObjects; } set { DoNotWrapObjects = !value; } }

        static JsonSchemaInferenceSettings CreateDefault()
        {
            return new JsonSchemaInferenceSettings();
        }

        /// <summary>
        /// A missing file yields default settings rather than an error.
        /// </summary>
        public static JsonSchemaInferenceSettings Load(string path)
        {
            if (File.Exists(path)) return SafeXmlSerializer.Deserialize<JsonSchemaInferenceSettings>(path);
            return CreateDefault();
        }

        public void Save(string path)
        {
            SafeXmlSerializer.Serialize(this, path);
        }
    }
}
