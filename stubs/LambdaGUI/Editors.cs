// Stand-in for the maker's LambdaGUI library (not available): the editor-manager plumbing of the
// program's docked editors.
namespace LambdaGUI
{
    /// <summary>Holds an editor shown in the main window.</summary>
    public class EditorContainer { }
}
