// A stand-in for SharpShell, which no registry serves here, and whose host, Explorer, is not here
// either: the members that the extension uses, and one entry that plays Explorer's part.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SharpShell.Attributes
{
    /// <summary>
    /// The kinds of shell item that a server can be registered for.
    /// </summary>
    public enum AssociationType
    {
        AllFiles
    }

    /// <summary>
    /// Names the shell items that a shell extension is registered for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class COMServerAssociationAttribute : Attribute
    {
        public COMServerAssociationAttribute(AssociationType associationType)
        {
            AssociationType = associationType;
        }

        public AssociationType AssociationType { get; private set; }
    }
}

namespace SharpShell.SharpContextMenu
{
    /// <summary>
    /// A context-menu extension: the shell asks it whether it has a menu for the selected items,
    /// then for that menu.
    /// </summary>
    public abstract class SharpContextMenu
    {
        /// <summary>
        /// Gets the paths of the items selected in the shell.
        /// </summary>
        public IEnumerable<string> SelectedItemPaths { get; private set; }

        protected abstract bool CanShowMenu();

        protected abstract ContextMenuStrip CreateMenu();

        /// <summary>
        /// Explorer's part: selects the items, then gives back the extension's menu when it shows
        /// one for them, else null.
        /// </summary>
        public ContextMenuStrip QueryContextMenu(IEnumerable<string> selectedItemPaths)
        {
            SelectedItemPaths = selectedItemPaths;
            return CanShowMenu() ? CreateMenu() : null;
        }
    }
}
