/*
 * Turns ControllerVerb trees into Office command bar controls. AddItem creates a button, or a
 * popup when the verb has child verbs, copies the verb's id, caption, tag, enabled flag and
 * separator onto it, and recurses into children marked exposeOnMenu. AddItemChildFirst does the
 * same but lists children before their popup in the returned array. Before each control is added,
 * getParentContextMenu may redirect it into one of four submenus found by their Parameter tag.
 * setMenuState and setRMBMenuState enable, and optionally hide, those submenus according to
 * whether any of their controls is enabled.
 */
using System;
using System.Reflection;
using System.Collections;
using Microsoft.Office.Core;
using cda = Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
namespace PririTor
{
    public abstract class MenuHelper
    {
        /// <summary>
        /// Missing for before lets Office append the control at the end of the collection.
        /// </summary>
        public static CommandBarControl[] AddItem(CommandBarControls menuControls, ControllerVerb v, _CommandBarButtonEvents_ClickEventHandler handler)
        {
            return AddItem(menuControls, v, handler, System.Reflection.Missing.Value);
        }
        public static CommandBarControl[] AddItem(CommandBarControls menuControls, ControllerVerb v, _CommandBarButtonEvents_ClickEventHandler handler, object before)
        {
            MsoControlType msoType = MsoControlType.msoControlButton;
            // Any non-empty child list makes a popup, even when no child is exposeOnMenu, in which
            // case the popup stays empty.
            if (v.childVerbs != null && v.childVerbs.Length > 0)
            {
                msoType = MsoControlType.msoControlPopup;
            }
            // The control goes into the redirected collection, which may differ from the one the
            // caller passed.
            menuControls = getParentContextMenu(menuControls, v);
            ArrayList arrItems = new ArrayList();
            try
            {
                // The final true marks the control temporary, so Office does not keep it once the
                // application closes.
                CommandBarControl cbc = menuControls.Add(msoType, System.Reflection.Missing.Value, v.verb.id, before, true);
                cbc.BeginGroup = v.separatorBefore;
                cbc.Caption = v.verb.name;
                cbc.Visible = true;
                cbc.Tag = v.verb.tag;
                cbc.Enabled = v.verb.enabled;
                if (cbc is CommandBarButton)
                {
                    CommandBarButton cbb = (CommandBarButton)cbc;
                    if (v.verb.act != null)
                    {
                        // All buttons share the one handler; a verb with no act gets a button with
                        // no handler attached.
                        cbb.Click += handler;
                    }
                    if (v.verb is Com.Sas.Ses.OfficeIntegration.View.VerbCheck)
                    {
                        // A checked verb shows as msoButtonMixed, an unchecked one as msoButtonUp.
                        if (((VerbCheck)v.verb).checkSet == true)
                        {
                            cbb.State = MsoButtonState.msoButtonMixed;
                        }
                        else
                        {
                            cbb.State = MsoButtonState.msoButtonUp;
                        }
                    }
                }
                arrItems.Add(cbc);
                if (cbc is CommandBarPopup && v.childVerbs != null && v.childVerbs.Length > 0)
                {
                    CommandBarPopup pu = (CommandBarPopup)cbc;
                    // Children go through AddItem with the default position, so each is appended
                    // to the popup, and their redirect search looks only among the popup's own
                    // controls.
                    foreach (ControllerVerb c in v.childVerbs)
                    {
                        if (c.exposeOnMenu)
                        {
                            CommandBarControl[] items = AddItem(pu.Controls, c, handler);
                            foreach (CommandBarControl l in items)
                            {
                                arrItems.Add(l);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cda.Global.TraceException(ex, string.Empty, cda.Global.DebugMessageLevel.TERSE);
            }
            // Example: a popup with two exposed button children returns [popup, child1, child2].
            CommandBarControl[] res = new CommandBarControl[arrItems.Count];
            for (int i = 0; i < arrItems.Count; i++)
            {
                res[i] = (CommandBarControl)arrItems[i];
            }
            return res;
        }

        /// <summary>
        /// Same as AddItem except for order: a popup with two exposed children returns [child1,
        /// child2, popup]. Grandchildren are added through AddItem, so below the first level
        /// parents come before their children.
        /// </summary>
        public static CommandBarControl[] AddItemChildFirst(CommandBarControls menuControls, ControllerVerb v, _CommandBarButtonEvents_ClickEventHandler handler, object before)
        {
            MsoControlType msoType = MsoControlType.msoControlButton;
            if (v.childVerbs != null && v.childVerbs.Length > 0)
            {
                msoType = MsoControlType.msoControlPopup;
            }
            menuControls = getParentContextMenu(menuControls, v);
            ArrayList arrItems = new ArrayList();
            try
            {
                CommandBarControl cbc = menuControls.Add(msoType, System.Reflection.Missing.Value, v.verb.id, before, true);
                cbc.BeginGroup = v.separatorBefore;
                cbc.Caption = v.verb.name;
                cbc.Visible = true;
                cbc.Tag = v.verb.tag;
                cbc.Enabled = v.verb.enabled;
                if (cbc is CommandBarButton)
                {
                    CommandBarButton cbb = (CommandBarButton)cbc;
                    if (v.verb.act != null)
                    {
                        cbb.Click += handler;
                    }
                    if (v.verb is Com.Sas.Ses.OfficeIntegration.View.VerbCheck)
                    {
                        if (((VerbCheck)v.verb).checkSet == true)
                        {
                            cbb.State = MsoButtonState.msoButtonMixed;
                        }
                        else
                        {
                            cbb.State = MsoButtonState.msoButtonUp;
                        }
                    }
                }
                if (cbc is CommandBarPopup && v.childVerbs != null && v.childVerbs.Length > 0)
                {
                    CommandBarPopup pu = (CommandBarPopup)cbc;
                    foreach (ControllerVerb c in v.childVerbs)
                    {
                        if (c.exposeOnMenu)
                        {
                            CommandBarControl[] items = AddItem(pu.Controls, c, handler);
                            foreach (CommandBarControl l in items)
                            {
                                arrItems.Add(l);
                            }


                        }
                    }
                }
                // The popup is appended last, so an error raised earlier in this method leaves it
                // out of the returned array.
                arrItems.Add(cbc);

            }
            catch (Exception ex)
            {
                cda.Global.TraceException(ex, string.Empty, cda.Global.DebugMessageLevel.TERSE);
            }
            CommandBarControl[] res = new CommandBarControl[arrItems.Count];
            for (int i = 0; i < arrItems.Count; i++)
            {
                res[i] = (CommandBarControl)arrItems[i];
            }
            return res;
        }
        private static CommandBarControls getParentContextMenu(CommandBarControls cbControls, ControllerVerb cverb)
        {
            // Insert is grouped with the others but has no Parameter test, so Insert verbs, like
            // every menu not listed, stay in cbControls.
            switch (cverb.verb.ParentMenu)
            {
                case Verb.parentMenu.Edit:
                case Verb.parentMenu.Members:
                case Verb.parentMenu.Tools:
                case Verb.parentMenu.Insert:
                case Verb.parentMenu.Sort:
                    // The first control whose Parameter matches the verb's menu wins; with no
                    // match the control is added to cbControls itself.
                    foreach (CommandBarControl c in cbControls)
                    {
                        if (c.Parameter.Equals("FMSEditMenu") && cverb.verb.ParentMenu == Verb.parentMenu.Edit)
                        {
                            return ((CommandBarPopup)c).Controls;
                        }
                        if (c.Parameter.Equals("FMSMembersMenu") && cverb.verb.ParentMenu == Verb.parentMenu.Members)
                        {
                            return ((CommandBarPopup)c).Controls;
                        }
                        if (c.Parameter.Equals("FMSToolsMenu") && cverb.verb.ParentMenu == Verb.parentMenu.Tools)
                        {
                            return ((CommandBarPopup)c).Controls;
                        }
                        if (c.Parameter.Equals("FMSSortMenu") && cverb.verb.ParentMenu == Verb.parentMenu.Sort)
                        {
                            return ((CommandBarPopup)c).Controls;
                        }
                    }
                    return cbControls;
                default:
                    break;
            }
            return cbControls;
        }
        /// <summary>
        /// Sets the menu state to visible only if one of the kids are Visible and Enabled
        /// </summary>
        /// <param name="cbpu"></param>
        /// <returns></returns>
        public static bool setMenuState(CommandBarPopup cbpu)
        {
            if (cbpu == null)
            {
                return false;
            }
            // Stops at the first enabled child; a popup with no controls ends up disabled and
            // false is returned.
            bool enabledMenu = false;
            foreach (CommandBarControl c in cbpu.Controls)
            {
                if (c.Enabled)
                {
                    enabledMenu = true;
                    break;
                }
            }
            cbpu.Enabled = enabledMenu;
            return enabledMenu;

        }
        /// <summary>
        /// shortcut menu 
        /// </summary>
        /// <param name="cbControls"></param>
        /// <param name="menusAlwaysOn"></param>
        public static void setRMBMenuState(CommandBarControls cbControls, bool menusAlwaysOn)
        {
            // Only the four named submenus are touched. With menusAlwaysOn false, a submenu with
            // no enabled child is hidden; with it true, that submenu stays visible but disabled.
            foreach (CommandBarControl c in cbControls)
            {
                if (c.Parameter.Equals("FMSEditMenu") ||
                    c.Parameter.Equals("FMSMembersMenu") ||
                    c.Parameter.Equals("FMSSortMenu") ||
                    c.Parameter.Equals("FMSToolsMenu"))
                {
                    bool enabledMenu = setMenuState((CommandBarPopup)c);
                    if (menusAlwaysOn == false)
                    {
                        ((CommandBarPopup)c).Visible = enabledMenu;
                    }
                    else
                    {
                        ((CommandBarPopup)c).Visible = true;
                    }
                    ((CommandBarPopup)c).Enabled = enabledMenu;
                }

            }

        }


    };
}
