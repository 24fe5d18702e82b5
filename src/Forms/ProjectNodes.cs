/*
 * Describes the nodes and menu items of the project explorer tree through the INodeInfo and
 * INodeButton interfaces. ProjectNodeInfo's factories build parent nodes, which have a child set
 * and an optional data source, and leaf nodes, which have no children. A node's menu buttons come
 * from a delegate that is called on every request, so a menu reflects the state at the moment it
 * opens. ProjectButton wraps a sync or async action and decides usability through
 * ButtonInfo.CanBeUsed, while ProjectSeparator is one shared item that is never usable. The image
 * classes hand out blank 16x16 bitmaps, one per enum value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Utilities;
using WinForms.Nodes;

namespace CefSharpScraper.Forms
{
    /// <summary>
    /// A node of the project explorer: its text and image, the project item it stands for, its
    /// child nodes, and the buttons of its menu, made each time the menu opens.
    /// </summary>
    public class ProjectNodeInfo : INodeInfo
    {
        public string Text { get; }
        /// <summary>
        /// Name is the display text, so two nodes with the same text also share a name.
        /// </summary>
        public string Name => Text;
        public int ImageIndex { get; }
        public object DataSource { get; }
        public ISourceSet<INodeInfo> Children { get; }
        private readonly Func<IEnumerable<ProjectButtonInfo>> MenuButtons;

        private ProjectNodeInfo(string text, ProjectNodeImages image, object dataSource, ISourceSet<INodeInfo> children, Func<IEnumerable<ProjectButtonInfo>> menuButtons)
        {
            Text = text;
            // The enum's integer value indexes ProjectTreeImageList, which holds one image per
            // enum value; the two line up when the values run from zero without gaps.
            ImageIndex = (int)image;
            DataSource = dataSource;
            Children = children;
            MenuButtons = menuButtons;
        }

        /// <summary>
        /// A parent without a data source, for grouping nodes that stand for no project item.
        /// </summary>
        public static ProjectNodeInfo Parent(string text, ProjectNodeImages image, ISourceSet<ProjectNodeInfo> children, Func<IEnumerable<ProjectButtonInfo>> menuButtons) =>
            new ProjectNodeInfo(text, image, null, children, menuButtons);

        public static ProjectNodeInfo Parent(string text, object dataSource, ProjectNodeImages image, ISourceSet<ProjectNodeInfo> children, Func<IEnumerable<ProjectButtonInfo>> menuButtons) =>
            new ProjectNodeInfo(text, image, dataSource, children, menuButtons);

        /// <summary>
        /// A leaf: Children stays null.
        /// </summary>
        public static ProjectNodeInfo Child(string text, ProjectNodeImages image, object dataSource, Func<IEnumerable<ProjectButtonInfo>> menuButtons) =>
            new ProjectNodeInfo(text, image, dataSource, null, menuButtons);

        /// <summary>
        /// Calls the delegate on every request, so each menu opening builds a fresh set of buttons.
        /// </summary>
        public IEnumerable<ProjectButtonInfo> GetMenuButtons() => MenuButtons();

        IEnumerable<INodeButton> INodeInfo.GetButtons() => GetMenuButtons();
    }

    /// <summary>An item of a node's menu.</summary>
    public abstract class ProjectButtonInfo : INodeButton
    {
        public abstract string Text { get; }
        public abstract int ImageIndex { get; }
        public abstract bool CanBeUsed(bool readOnly);
        public abstract Task Click(INodeInfo node);
    }

    /// <summary>
    /// A menu button. A button usable when read-only only views or copies; a disabled button is
    /// shown but cannot be clicked.
    /// </summary>
    public class ProjectButton : ProjectButtonInfo
    {
        public override string Text { get; }
        public override int ImageIndex { get; }
        public bool UsableWhenReadOnly { get; }
        public bool Disabled { get; }
        public StandardProjectButtonType ButtonType { get; }
        private readonly Func<Task> Action;

        public ProjectButton(string text, bool usableWhenReadOnly, ProjectButtonImages image, Func<Task> action, bool disabled = false, StandardProjectButtonType buttonType = StandardProjectButtonType.None)
        {
            Text = text;
            UsableWhenReadOnly = usableWhenReadOnly;
            ImageIndex = (int)image;
            Action = action;
            Disabled = disabled;
            ButtonType = buttonType;
        }

        /// <summary>
        /// Wraps a synchronous action in an already completed task. Because the lambda is not
        /// async, an exception from the action is thrown straight out of Click instead of arriving
        /// as a faulted task.
        /// </summary>
        public ProjectButton(string text, bool usableWhenReadOnly, ProjectButtonImages image, Action action, bool disabled = false, StandardProjectButtonType buttonType = StandardProjectButtonType.None)
            : this(text, usableWhenReadOnly, image, () =>
            {
                action();
                return Task.CompletedTask;
            }, disabled, buttonType)
        { }

        /// <summary>
        /// Usability combines the disabled flag with the read-only rule, as ButtonInfo.CanBeUsed
        /// shows.
        /// </summary>
        public override bool CanBeUsed(bool readOnly) => ButtonInfo.CanBeUsed(this, readOnly);
        /// <summary>
        /// The node argument is ignored; the action must capture whatever context it needs.
        /// </summary>
        public override Task Click(INodeInfo node) => Action();
    }

    /// <summary>The line between groups of buttons.</summary>
    public class ProjectSeparator : ProjectButtonInfo
    {
        /// <summary>
        /// A single shared instance, since the private constructor blocks any others.
        /// </summary>
        public static ProjectButtonInfo Instance { get; } = new ProjectSeparator();
        private ProjectSeparator() { }
        public override string Text => null;
        public override int ImageIndex => 0;
        /// <summary>
        /// Never usable, so a separator can never be clicked.
        /// </summary>
        public override bool CanBeUsed(bool readOnly) => false;
        public override Task Click(INodeInfo node) => Task.CompletedTask;
    }

    public static class ButtonInfo
    {
        /// <summary>
        /// Disabled always wins. For an enabled button that is not usable when read-only, readOnly
        /// true gives false and readOnly false gives true; an enabled read-only-usable button is
        /// true either way.
        /// </summary>
        public static bool CanBeUsed(ProjectButton button, bool readOnly) => !button.Disabled && (button.UsableWhenReadOnly || !readOnly);
    }

    /// <summary>The images of the explorer's tree, by <see cref="ProjectNodeImages"/>; blank placeholders.</summary>
    public class ProjectExplorerImages
    {
        public static ProjectExplorerImages Instance { get; } = new ProjectExplorerImages();
        public System.Windows.Forms.ImageList ProjectTreeImageList { get; } = new System.Windows.Forms.ImageList();

        private ProjectExplorerImages()
        {
            // Adds one blank image per ProjectNodeImages value, in GetValues order, which is
            // sorted by value.
            foreach (var _ in Enum.GetValues(typeof(ProjectNodeImages)))
                ProjectTreeImageList.Images.Add(new System.Drawing.Bitmap(16, 16));
        }
    }

    /// <summary>The images of the explorer's menus, named "_0", "_1", ... by <see cref="ProjectButtonImages"/>; blank placeholders.</summary>
    public static class ProjectExplorerMenuImages
    {
        private class Images : System.Resources.ResourceManager
        {
            /// <summary>
            /// For "_3" the suffix parses to 3, and a new blank bitmap comes back if 3 is a defined
            /// value. A suffix that does not parse becomes -1, and names without the underscore
            /// return null. Each call makes a new bitmap.
            /// </summary>
            public override object GetObject(string name) =>
                name.StartsWith("_") && Enum.IsDefined(typeof(ProjectButtonImages), int.TryParse(name.Substring(1), out var index) ? index : -1)
                    ? new System.Drawing.Bitmap(16, 16) : null;
        }

        public static System.Resources.ResourceManager ResourceManager { get; } = new Images();
    }
}
