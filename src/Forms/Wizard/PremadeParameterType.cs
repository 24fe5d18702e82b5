using System;
namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>
    /// Premade type is used to generate the parameter specifying name and type and includes how to generate the parameter.
    /// It doesn't include the method data, so it is consistently used in all wizards.
    /// </summary>
    public enum PremadeParameterType
    {
        /// <summary>
        /// Text type.
        /// </summary>
        Text = 0,
        /// <summary>
        /// Can parse a number between (inclusive) -9223372036854775808 to 9223372036854775807
        /// </summary>
        Number = 1,
        /// <summary>
        /// True or false.
        /// </summary>
        Boolean = 2,
        /// <summary>
        /// Text type that is highlighted by the lexer.
        /// </summary>
        Selector = 3,
        /// <summary>
        /// Fixed text type options.
        /// </summary>
        Options = 4,
        /// <summary>
        /// Options, with null which means not Selected.
        /// </summary>
        Extractor = 5,
        /// <summary>
        /// Username and password.
        /// </summary>
        Credentials = 6
    }
}
