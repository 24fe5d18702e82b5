/*
 * Token and node kinds for JSON text, from structural kinds such as MEMBER and OBJECT down to
 * single punctuation marks, plus a delegate for context-switch events.
 */
namespace CefSharpScraper.JSON
{
    public enum TokenType
    {
        _NONE_ = 0,
        _UNDETERMINED_ = 1,
        MEMBER = 2,
        OBJECT = 3,
        ARRAY = 4,
        VALUE = 5,
        Start = 6,
        WHITESPACE = 7,
        STRING = 8,
        NUMBER = 9,
        TRUE = 10,
        FALSE = 11,
        NULL = 12,
        LCBRACKET = 13,
        RCBRACKET = 14,
        RSBRACKET = 15,
        LSBRACKET = 16,
        COLON = 17,
        COMMA = 18
    }
    public delegate void ContextSwitchEventHandler(object sender, ContextSwitchEventArgs e);
}
