/*
 * Contract for a command bar control: an ID, deletion, visibility, enabling, and placement on bars
 * or popups.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace PririTor
{
    public interface ISasCommandBarControl
    {
        string ID
        {
            get;
        }
        void Delete();
        void SetVisible(bool bshow);
        void Enable(bool bEnable);
        void AddToCommandBar(CommandBar cbar);
        void AddToPopupMenu(CommandBarPopup popup);
    }
}
