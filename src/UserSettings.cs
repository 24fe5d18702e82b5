/*
 * Holds the program's user settings. The Category and DisplayName attributes group and name them
 * in the PropertyGrid that ShowSettings opens. Current reads the XML file once and keeps that
 * instance; Save writes an instance back to the same path. The property initializers are the
 * defaults when no file exists. The nested converter shows the editing-mode enum by its
 * Description texts, and reads those texts back into values.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Utilities;

namespace CefSharpScraper
{
    /// <summary>
    /// The user's settings of the program, kept in a file under <see cref="Globals.AppDataDir"/>.
    /// File > Settings shows them.
    /// </summary>
    public class UserSettings
    {
        [Category("Browser")]
        [DisplayName("Browser Creation Delay")]
        public int BrowserCreationDelay { get; set; }
        [Category("Browser")]
        [DisplayName("Override Chrome Version")]
        public string OverrideChromeVersion { get; set; }
        [Category("Browser")]
        [DisplayName("Split Cache")]
        public bool SplitCache { get; set; }
        [Category("Browser")]
        [DisplayName("Ignore Certificate Errors")]
        public bool IgnoreCertificateErrors { get; set; }
        [Category("Browser")]
        [DisplayName("Browser Count")]
        [Description("The most browsers a project runs in parallel.")]
        public int BrowserCount { get; set; } = 4;
        [Category("Log")]
        [DisplayName("Log Load Start")]
        public bool LogLoadStart { get; set; }
        [Category("Log")]
        [DisplayName("Log Load End")]
        public bool LogLoadEnd { get; set; }
        /// <summary>
        /// Requests that take longer than this many milliseconds are logged.
        /// </summary>
        [Category("Log")]
        [DisplayName("Long Requests")]
        [Description("Requests that take longer than this many milliseconds are logged.")]
        public int LongRequests { get; set; } = 10000;
        [Category("Data")]
        [DisplayName("Detect Data Type")]
        [Description("Whether exported Excel cells get the type their text reads as, such as numbers.")]
        public bool DetectDataType { get; set; } = true;
        [Category("Data")]
        [DisplayName("Add Headers")]
        [Description("Whether exported files start with a row of column names.")]
        public bool AddHeaders { get; set; } = true;
        [Category("Log")]
        [DisplayName("Log Reused States")]
        public bool LogReusedStates { get; set; }
        [Category("Editor")]
        [DisplayName("Edit Actions Using")]
        [TypeConverter(typeof(DescriptionEnumConverter))]
        public WizardGenerationMode WizardGenerationMode { get; set; }

        /// <summary>
        /// Worked out on every access from Globals.AppDataDir.
        /// </summary>
        public static string FilePath => Path.Combine(Globals.AppDataDir, "UserSettings.xml");

        /// <summary>
        /// Set by the first read of Current and kept. Changes to the file after that are not read
        /// again.
        /// </summary>
        private static UserSettings _Current;

        /// <summary>
        /// Read from the file on first use; a missing file gives the defaults.
        /// </summary>
        public static UserSettings Current => _Current ?? (_Current = File.Exists(FilePath) ? SafeXmlSerializer.Deserialize<UserSettings>(FilePath) : new UserSettings());

        /// <summary>
        /// Writes this instance, which need not be Current, to the one fixed path.
        /// </summary>
        public void Save() => SafeXmlSerializer.Serialize(this, FilePath);

        /// <summary>
        /// Shows each value of an enumeration by its Description attribute.
        /// </summary>
        private class DescriptionEnumConverter : EnumConverter
        {
            /// <summary>
            /// TypeConverterAttribute makes the converter with the property's type, and
            /// EnumConverter needs that type.
            /// </summary>
            public DescriptionEnumConverter(Type type) : base(type) { }

            /// <summary>
            /// Finds the enum field with the value's name and uses its Description. A value with no
            /// Description, or with no field of that name, gives its ToString. For example, a value
            /// Foo marked Description("Bar") gives "Bar".
            /// </summary>
            private string Describe(object value) =>
                EnumType.GetField(value.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault()?.Description ?? value.ToString();

            /// <summary>
            /// Only turning an actual value of the enum into a string uses the description. Every
            /// other conversion goes to EnumConverter.
            /// </summary>
            public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) =>
                destinationType == typeof(string) && value != null && EnumType.IsInstanceOfType(value) ? Describe(value) : base.ConvertTo(context, culture, value, destinationType);

            /// <summary>
            /// Matches descriptions exactly, including case, and takes the first value in
            /// Enum.GetValues order. Text that matches no description goes to EnumConverter, which
            /// parses it as a name.
            /// </summary>
            public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
                value is string text && Enum.GetValues(EnumType).Cast<object>().FirstOrDefault(v => Describe(v) == text) is object found ? found : base.ConvertFrom(context, culture, value);
        }
    }
}
