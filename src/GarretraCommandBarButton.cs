using System;
using System.Runtime.InteropServices;
using Office= Microsoft.Office.Core;
using System.Drawing;
using Com.Sas.Ses.OfficeIntegration.Model;

namespace PririTor
{
    /// <summary>
    /// Class to handle GARRETRA Office Integration Command Bar Button
    /// </summary>
    public class SasCommandBarButton: ISasCommandBarControl
    {
        private Office.CommandBarButton m_OfficeButton;
        private string m_Caption;
        private string m_ID;
        private string m_Tag;
        private int m_IconID;
        private Icon m_Icon;
        private bool m_Temporary;
        private bool m_StartNewGroup;
        private Office._CommandBarButtonEvents_ClickEventHandler m_ClickHandler;    // button click handler

        /// <summary>
        /// No Office control exists until AddToCommandBar or AddToPopupMenu succeeds. Until then,
        /// the setters and the Enable, visibility and state methods only store values or do
        /// nothing.
        /// </summary>
        public SasCommandBarButton( string caption, string id, string tag, bool temp )
        {
            m_Caption = caption;
            m_ID = id;
            m_Tag = tag;
            m_Temporary = temp;
        }

        /// <summary>
        /// The icon id, icon and temporary flag are not read from the existing control. They remain
        /// zero, null and false until they are set.
        /// </summary>
        public SasCommandBarButton(Office.CommandBarButton button)
        {
            // A null button throws here before any field is set.
            m_OfficeButton = button;
            m_Caption = m_OfficeButton.Caption;
            m_ID = m_OfficeButton.Parameter;
            m_Tag = m_OfficeButton.Tag;
            m_StartNewGroup = m_OfficeButton.BeginGroup;
        }

        /// <summary>
        /// Set the Click handler for the button
        /// </summary>
        public Office._CommandBarButtonEvents_ClickEventHandler ClickHandler
        {
            get { return m_ClickHandler; }
            set
            {
                m_ClickHandler = value;
               
                try
                {
                    // only add the Click handler if an Office button has been added
                    if (m_OfficeButton != null)
                    {
                        // Each assignment adds a subscription and never removes the earlier one.
                        // Setting this property twice leaves both handlers attached, and Delete
                        // only detaches the last one.
                        m_OfficeButton.Click += m_ClickHandler; 
                    }
                }
                catch (COMException comE)
                {
                    string msg = "Exception trying to set the ClickHandler of a GarretraOffice.Office.CommandBarButton " +
                                  " Caption: " + m_Caption +
                                  "  ID: " + m_ID;
                    Global.TraceException(comE, msg);
               }
            }
        }

        /// <summary>
        /// Get and Set whether this command bar button is temporary button or persistent.
        /// </summary>
         public bool Temporary
        {
            get {return m_Temporary;}
            set {m_Temporary = value;}
        }


        /// <summary>
        /// Button caption
        /// </summary>
        public string Caption    // caption
        {
            get { return m_Caption; }
            set 
            { 
                m_Caption = value;
                try
                {
                    // if the button hasn't been added to the menu bar yet just 
                    // save off the new caption
                    if (m_OfficeButton != null)
                    {
                        // A COMException here is only traced. m_Caption keeps the new value even
                        // if the Office control still shows the old caption.
                        m_OfficeButton.Caption = m_Caption;
                    }
                }
                catch (COMException comE)
                {
                    string msg = "Exception trying to set the Caption of a GarretraOffice.Office.CommandBarButton " +
                                  " Caption: " + m_Caption +
                                  "  ID: " + m_ID;
                    Global.TraceException(comE, msg);
                }
            }
        }

        /// <summary>
        /// Set the Icon to use for the button
        /// </summary>
        public Icon BitmapIcon
        {
            // The icon is only stored. Initialize never applies it to the Office control.
            get { return m_Icon; }
            set 
            { 
                m_Icon = value; 
            }
        }

        /// <summary>
        /// Get and Set the Office Icon ID to use for the button 
        /// </summary>
        public int OfficeIcon
        {
            get { return m_IconID; }
            // Changing this after the button is placed has no effect on the Office control. FaceId
            // is only applied in Initialize.
            set { m_IconID = value; }
        }
     
        /// <summary>
        /// Does this button start a new group
        /// </summary>
        public bool StartNewGroup { set { m_StartNewGroup = value; } }

        /// <summary>
        /// Button Tag
        /// </summary>
        public string Tag
        {
            get { return m_Tag; }
            // Changing the tag after the button is placed does not update the Office control or
            // its style.
            set { m_Tag = value; }
        }

        /// <summary>
        /// Button ID
        /// </summary>
        public string ID
        {
            get { return m_ID; }
        }

        /// <summary>
        /// Set whether to enable or disable the button
        /// </summary>
        /// <param name="bEnable">True means enable, False means disable</param>
        public void Enable( bool bEnable )
        {
            try
            {
                // if the button hasn't been added to the menu bar yet just ignore it
                if (m_OfficeButton != null)
                {
                    m_OfficeButton.Enabled = bEnable;
                }
            }
            catch (COMException comE)
            {
                string msg = "Exception trying to enable/disable a GarretraOffice.Office.CommandBarButton " +
                             "  Caption: " + m_Caption +
                             "   ID: " + m_ID +
                             "   Enable: " + bEnable.ToString();
                Global.TraceException(comE, msg);
            }
        }

        /// <summary>
        /// Set whether to show or hide the button
        /// </summary>
        /// <param name="bShow">True means show, False means hide</param>
        public void SetVisible(bool bShow)
        {
            try
            {
                // if the button hasn't been added to the menu bar yet just ignore it
                if (m_OfficeButton != null)
                {
                    m_OfficeButton.Visible = bShow;
                }
            }
            catch (COMException comE)
            {
                string msg = "Exception trying to set the visibility of a GarretraOffice.Office.CommandBarButton " +
                             "  Caption: " + m_Caption +
                             "   ID: " + m_ID +
                             "   Visible: " + bShow.ToString();
                Global.TraceException(comE, msg);
            }
        }

        /// <summary>
        /// Set the state of a button, pressed or unpressed
        /// </summary>
        public void SetButtonState(bool bPressed)
        {
            try
            {
                // if the button hasn't been added to the menu bar yet just ignore it
                if (m_OfficeButton != null)
                {
                    if (true == bPressed)
                    {
                        // Pressed maps to the mixed state, not the down state. CheckButton is what
                        // uses msoButtonDown.
                        m_OfficeButton.State = Office.MsoButtonState.msoButtonMixed;
                    }
                    else
                    {
                        m_OfficeButton.State = Office.MsoButtonState.msoButtonUp;
                    }

                }
            }
            catch (COMException comE)
            {
                string msg = "Exception trying to set the button state of a GarretraOffice.Office.CommandBarButton " +
                              "  Caption: " + m_Caption +
                              "   ID: " + m_ID +
                              "   Pressed State: " + bPressed.ToString();
                Global.TraceException(comE, msg);
            }
        }

        /// <summary>
        /// Set the checked state of a button, pressed or unpressed
        /// </summary>
        public void CheckButton(bool bChecked)
        {
            try
            {

                if (m_OfficeButton != null)
                {
                    if (true == bChecked)
                    {
                        // Checking the button also replaces its face id. Unchecking sets face id
                        // 1, so the face from OfficeIcon is not restored.
                        m_OfficeButton.FaceId = 990;
                        m_OfficeButton.State = Office.MsoButtonState.msoButtonDown;
                    }
                    else
                    {
                        // Here the state is set before the face id, the reverse of the checked
                        // branch.
                        m_OfficeButton.State = Office.MsoButtonState.msoButtonUp;
                        m_OfficeButton.FaceId = 001;
                    }

                }
            }
            catch (COMException comE)
            {
                string msg = "Exception trying to set the checked state of a GarretraOffice.Office.CommandBarButton " +
                              "  Caption: " + m_Caption +
                              "   ID: " + m_ID +
                              "   Checked: " + bChecked.ToString();
                Global.TraceException(comE, msg);
            }
        }

   
        /// <summary>
        /// Add Button to a command bar
        /// </summary>
        /// <param name="cBar"> Command Bar to add to</param>
        public void AddToCommandBar(Office.CommandBar cBar)
        {
            try
            {
                // Passing 1 as the control type argument creates a custom button. The id is passed
                // as the Parameter argument, which matches how the wrapping constructor reads m_ID
                // back. Missing.Value appends the control at the end of the bar. m_Temporary
                // decides whether Office drops the control when the application closes.
                m_OfficeButton = (Office.CommandBarButton)cBar.Controls.Add(Office.MsoControlType.msoControlButton, 1, m_ID, System.Reflection.Missing.Value, m_Temporary);
                if (m_OfficeButton == null)
                {
                    Global.DebugMessage("We got a null Office.Office.CommandBarButton, trying to add " + m_Caption,
                                        Global.DebugMessageLevel.PrintIfDebug);
                    return;
                }
                Initialize();
            }
            catch (COMException comE)
            {
                string msg = "Exception trying to add a GarretraOffice.Office.CommandBarButton to a Office.CommandBar " +
                             "  Caption: " + m_Caption +
                             "   ID: " + m_ID;
                Global.TraceException(comE, msg);
            }
        }

        /// <summary>
        /// Add Button to a popup menu
        /// </summary>
        /// <param name="cPopup"> Popup menu to add to</param>
        public void AddToPopupMenu(Office.CommandBarPopup cPopup)
        {
            try
            {
                // AddToCommandBar has no matching null check, so a null bar there throws a
                // NullReferenceException, which is not caught.
                if (cPopup == null)
                {
                    Global.DebugMessage("Trying to add a Office.Office.CommandBarButton to a NULL Office.CommandBarPopup " +
                                          "  Button Name: " + m_Caption, Global.DebugMessageLevel.PrintIfDebug);
                    return;
                }
                // This mirrors AddToCommandBar. Calling either Add method again replaces
                // m_OfficeButton, and the previously added control is left on its bar.
                m_OfficeButton = (Office.CommandBarButton)cPopup.Controls.Add(Office.MsoControlType.msoControlButton, 1, m_ID, System.Reflection.Missing.Value, m_Temporary);
                if (m_OfficeButton == null)
                {
                    Global.DebugMessage("We got a null Office.Office.CommandBarButton, trying to add " + m_Caption,
                                        Global.DebugMessageLevel.PrintIfDebug);
                    return;
                }
                Initialize();
            }
            catch (COMException comE)
            {
                string msg = "Exception trying to add a GarretraOffice.Office.CommandBarButton to a Office.CommandBarPopup " +
                             "  Caption: " + m_Caption +
                             "   ID: " + m_ID;
                Global.TraceException(comE, msg);
            }
        }

        private void Initialize()
        {
            // Visible is forced to true each time the button is placed, whatever SetVisible was
            // given before.
            m_OfficeButton.Caption = m_Caption;
            m_OfficeButton.Visible = true;
            m_OfficeButton.Tag = m_Tag;

            // some buttons need to be menu style to display arrow for popup
            if (m_Tag.StartsWith("Menu"))
            {
                m_OfficeButton.Style = Office.MsoButtonStyle.msoButtonIconAndCaption;
            }
            else
            {
                m_OfficeButton.Style = Office.MsoButtonStyle.msoButtonIcon;
            }

            // A false value leaves the Office default untouched rather than clearing it. A button
            // wrapped from an existing control therefore keeps its original BeginGroup setting.
            if (m_StartNewGroup == true)
            {
                 m_OfficeButton.BeginGroup = true;
            }

            // A handler assigned before the button was placed is attached here. A handler assigned
            // afterwards is attached by the ClickHandler setter instead.
            if (m_ClickHandler != null)
            {
                m_OfficeButton.Click += m_ClickHandler; 
            }
            // An icon id of zero or less overrides the style chosen above, so the button shows
            // only its caption. A positive id keeps the icon or icon-and-caption style picked from
            // the tag.
            if (m_IconID > 0)
            {
                m_OfficeButton.FaceId = m_IconID;
            }
            else
            {
                m_OfficeButton.Style = Office.MsoButtonStyle.msoButtonCaption;
            }


        }

        /// <summary>
        /// Remove the OfficeCommandBarButton from it's menu bar and free the removed menu bar button
        /// </summary>
        public void Delete()
        {
            try
            {
                // only delete the button from the menu bar if we have added the buttons to the menu bar.
                if (m_ClickHandler != null &&  m_OfficeButton != null)
                {
                    m_OfficeButton.Click -= m_ClickHandler;
                    // Clearing the handler makes a second Delete call skip the detach step.
                    m_ClickHandler = null;
                }
                return;
            }

            catch (COMException)
            {
                Global.DebugMessage("Exception removing a Click Handler from a Button" + Color.Red,
                                    Global.DebugMessageLevel.PrintIfDebug);
            }
            finally
            {
                // Runs after the handler detach even when that detach throws, so the Office
                // control is removed in every case where one was added. Passing false to Delete is
                // the Temporary argument of the Office call.
                if (m_OfficeButton != null) m_OfficeButton.Delete(false);
            }
        }
     }

			}
