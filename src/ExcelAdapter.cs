using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;
using office = Microsoft.Office.Core;
using Microsoft.Office.Tools.Excel;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Collections;
using System.Threading;
using SAS.FM.Common;

using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Dialogs;
using Microsoft.Win32;
namespace PririTor
{
	public class Toolbar
	{
		public static readonly String HIDDEN_TOOLBAR_ID = "SES Excel Integration Toolbar";

		protected Microsoft.Office.Core.CommandBar m_SasToolbar;

		private Microsoft.Office.Core.CommandBars m_CmdBars;

        private string m_Caption;
		private System.Collections.ArrayList m_ToolbarItems;

		public Toolbar( Microsoft.Office.Core.CommandBars cmdBars, String strCaption,
			String strTag, Boolean temp)
		{
			try
			{
				m_CmdBars = cmdBars;
                m_Caption = strCaption;
				// Delete any remaining toolbars so there are not two when we create the new one.
				this.CleanRemainingSasItems();

				// The bar is created hidden. Callers show it through SetVisible once it is filled.
				m_SasToolbar = m_CmdBars.Add(strCaption, Microsoft.Office.Core.MsoBarPosition.msoBarTop, false, false);
				m_SasToolbar.Visible = false;


				// This will keep track of everything that is on the toolbar
				m_ToolbarItems = new System.Collections.ArrayList();

				// When toolbar items are removed, their spot remains.i.e. if we delete all the
				// things between an existing toolbar button and the right border, the toolbar is
				// redrawn so that the existing items touch the borders--but an area between the last
				// visible item and the right side of the toolbar remains.
				// There is really nothing we can do about this in Excel other than have a button
				// that takes up the whole toolbar already in place.
                SasCommandBarButton hiddenButton = new SasCommandBarButton("", HIDDEN_TOOLBAR_ID, strTag, temp);
				// The hidden button is added first, so it is always the first entry in
				// m_ToolbarItems.
				this.AddItem(hiddenButton);
				hiddenButton.SetVisible(false);
			}
            catch (COMException)
            {
                Global.DebugMessage("Com Exception Caught: Toolbar Constructor", Global.DebugMessageLevel.NORMAL);
                throw;
            }
		}

		// This constructor should only be used if we are reading in an existing 
		// sas toolbar. The New toolbar constructor creates a sas toolbar for use
		// in Excel.
		public Toolbar(Microsoft.Office.Core.CommandBars cmdBars, Microsoft.Office.Core.CommandBar existingCommandBar)
		{
			m_ToolbarItems = new System.Collections.ArrayList();
			m_CmdBars = cmdBars;
			m_SasToolbar = existingCommandBar;
            m_Caption = existingCommandBar.Name;

			// This will create our custom object that we use on our SAS Toolbars for each
			// Command bar control.
			foreach (Microsoft.Office.Core.CommandBarControl barcntrl in existingCommandBar.Controls)
			{
				// Only buttons are wrapped. Other control types on an existing bar are not
				// tracked, so getItem, EnableItem and Delete do not see them.
				if(barcntrl as Microsoft.Office.Core.CommandBarButton != null)
				{
					SasCommandBarButton sasb = new SasCommandBarButton((Microsoft.Office.Core.CommandBarButton)barcntrl);
					m_ToolbarItems.Add(sasb);
				}
			}
		}
        public void SyncButtonEvents(Microsoft.Office.Core._CommandBarButtonEvents_ClickEventHandler handler)
        {
            try
            {
                foreach (ISasCommandBarControl sasbutton in m_ToolbarItems)
                {
					if(sasbutton as SasCommandBarButton != null)
					{
						((SasCommandBarButton)sasbutton).ClickHandler = handler;
					}
                }
            }
            catch (COMException)
            {
                Global.DebugMessage("Com Exception Caught: SyncButtonEvents", Global.DebugMessageLevel.NORMAL);
                throw;
            }

        }

        /// <summary>
        /// The match is an exact, case-sensitive ordinal compare. The first match is returned, or
        /// null if none.
        /// </summary>
        public ISasCommandBarControl getItem(String ID)
        {

            foreach (ISasCommandBarControl control in this.m_ToolbarItems)
            {
                if (String.Compare(ID, control.ID) == 0)
                {
                    return control;
                }
            }
            return null;
        }


        public void AddItem(ISasCommandBarControl control)
		{
			// The control goes onto the command bar before it is tracked. If that throws, the list
			// is unchanged.
			control.AddToCommandBar(m_SasToolbar);
			m_ToolbarItems.Add(control);
		}

		public void SetVisible(Boolean bShow)
		{
			if (m_SasToolbar != null)
			{
				m_SasToolbar.Visible = bShow;
			}
		}

		public void EnableItem(String id, Boolean bEnable)
		{
			foreach (ISasCommandBarControl control in this.m_ToolbarItems)
			{
				// Every control with a matching ID is changed, not just the first.
				if (control.ID.CompareTo(id) == 0)
				{
					control.Enable(bEnable);
				}
			}
		}

		public void Delete()
		{
			foreach (ISasCommandBarControl control in m_ToolbarItems)
			{
				// Each item is deleted on its own, so one COM failure does not stop the rest from
				// being removed.
				try
				{
					control.Delete();
				}
				catch (COMException)
				{
                    Global.DebugMessage("Com Exception Caught: Deleting an item in the Toolbar", Global.DebugMessageLevel.NORMAL);
				}
			}

			m_ToolbarItems.Clear();
			// After Delete the list is null. Calling AddItem, getItem, EnableItem or
			// SyncButtonEvents after this throws.
			m_ToolbarItems = null;
			m_SasToolbar.Delete();

            // This also removes any other bar left with the same caption.
            this.CleanRemainingSasItems();
		}

        public void CleanRemainingSasItems()
        {
            // Delete any remaining toolbars with our original toolbar name so there are not two
            // when we create the new one.
            foreach (Microsoft.Office.Core.CommandBar cmd in m_CmdBars)
            {
                // The match is by name only, so any bar with this caption is deleted, whether this
                // instance made it or not.
                if (cmd.Name.CompareTo(m_Caption) == 0)
                {
                    cmd.Delete();
                }
            }
        }

        private void ViewOfficeIcons(int start, int end)
        {
            try
            {
                // One test button is added for each id from start to end, inclusive. Any error
                // stops the loop quietly, and the buttons already added stay.
                for (int officeiconId = start; officeiconId <= end; officeiconId++)
                {
                    string idStr = officeiconId.ToString();
                    SasCommandBarButton test = new SasCommandBarButton(idStr, idStr, idStr, true);
                    test.OfficeIcon = officeiconId;
                    AddItem(test);
                }
            }
            catch (Exception)
            {}
        }

	}

	public class TouchThread
	{
		// Declare class-scope variables.
		ServerProviderInterface _spi;
                int sleepTime;

		// Constructor.
		public TouchThread(ServerProviderInterface spi)
		{
			_spi = spi;
			sleepTime = CommonGlobal.securityContextTouchInterval;
		}

		public void StartTheThread( )
		{
			// The name of the calling thread is logged with each message, so this method is meant
			// to run on its own named thread and block it.
			String threadName = Thread.CurrentThread.Name;
			// A zero interval turns the keep-alive off, and the method returns at once instead of
			// looping.
			if (sleepTime == 0)
			{
				Global.DebugMessage("Sleep thread not started due to specified value of zero. (" + threadName + ")", Global.DebugMessageLevel.VERBOSE);
			}
			else 
			{
				// Built only for the log text; 90000 shows as 00:01:30.
				TimeSpan ts = new TimeSpan(0,0,0,0,sleepTime);
				Global.DebugMessage("Sleep thread has been started...(" + ts.ToString() + ", " + threadName + ")", Global.DebugMessageLevel.VERBOSE);

				// The loop never sees _spi change, so it ends only through the break below. Any
				// failure to touch, even one, stops the keep-alive for good.
				while (_spi != null)
				{
					// The sleep comes before the first touch, so the first contact happens one
					// full interval after start. sleepTime is in milliseconds; 300000 gives a
					// touch every 5 minutes.
					Thread.Sleep(sleepTime);
					try
					{
						Global.DebugMessage("Getting ready to touch the security context... (" + threadName + ")", Global.DebugMessageLevel.VERBOSE);
						FMAuthenticationService.touchRequest touchReq = 
								new FMAuthenticationService.touchRequest();
						_spi.getFMAuthenticationService().touch(touchReq);
						Global.DebugMessage("Touched the security context... (" + threadName + ")", Global.DebugMessageLevel.VERBOSE);
					}
					catch (Exception ex)
					{
						Global.TraceException(ex, "Failure in touch thread.", Global.DebugMessageLevel.NORMAL);
						break;
					}
				}
			}
		}
	};

    public class NamedValuesManager
    {
        // Note that indexing is based on a case-insensitive comparison
        private Dictionary<string, string> _dictNamedValuesByName;

        public NamedValuesManager()
        {
            _dictNamedValuesByName = new Dictionary<string, string>();
        }

        /// <summary>
        /// Checks run in order: empty name, then reserved name, then the book's own values.
        /// Reserved names always give null, even if a launch parameter exists.
        /// </summary>
        public static string getNamedValue(string name, BookController bookController)
        {
            if (name == null || name.Length <= 0)
            {
                return null;
            }

            // must ignore any names that begin with FM_
            if (CommandLineArgs.Instance.isFMReserved(name))
            {
                return null;
            }

            // With no book controller, the value can only be read from launch parameters.
            // setNamedValue refuses in the same case.
            if (bookController == null || bookController.namedValuesManager == null)
            {
                // get the default passed in by the ES
                return CommandLineArgs.Instance.getParameterValue(name, true);
            }
            else
            {
                return bookController.namedValuesManager.getNamedValue(name);
            }
        }

        public string getNamedValue(string name)
        {
            if (name == null || name.Length <= 0)
            {
                return null;
            }

            // must ignore any names that begin with FM_
            if (CommandLineArgs.Instance.isFMReserved(name))
            {
                return null;
            }

            if (_dictNamedValuesByName == null)
            {
                return CommandLineArgs.Instance.getParameterValue(name, true);
            }

            string targetValue = null;

            // Keys are stored upper-cased by setNamedValue, so "Rate" and "RATE" find the same
            // entry. A name that was never set falls through to the launch parameter, so a stored
            // value always wins over the default.
            if (!_dictNamedValuesByName.TryGetValue(name.ToUpper(), out targetValue))
            {
                // get the default passed in by the ES
                return CommandLineArgs.Instance.getParameterValue(name, true);
            }
            else
            {
                return targetValue;
            }
        }

        public static bool setNamedValue(string name, string value, BookController bookController)
        {
            if (name == null || name.Length <= 0)
            {
                return false;
            }

            // must ignore any names that begin with FM_
            if (CommandLineArgs.Instance.isFMReserved(name))
            {
                return false;
            }

            if (bookController == null || bookController.namedValuesManager == null)
            {
                // Either no book controller, or it doesn't have compliant named value
                // support.  In either case we cannot set a name value for the user
                // so we simply have to return false.
                return false;
            }
            else
            {
                return bookController.namedValuesManager.setNamedValue(name, value);
            }
        }

        public bool setNamedValue(string name, string value)
        {
            if (name == null || name.Length <= 0)
            {
                return false;
            }

            // must ignore any names that begin with FM_
            if (CommandLineArgs.Instance.isFMReserved(name))
            {
                return false;
            }

            if (_dictNamedValuesByName == null)
            {
                // Nowhere to put the values
                return false;
            }

            bool exists = false;

            // The key is upper-cased here and in getNamedValue. Both sides must use the same
            // conversion, or values stored under one case cannot be found.
            string nameIndex = name.ToUpper();
            if (_dictNamedValuesByName.ContainsKey(nameIndex))
            {
                exists = true;
            }

            // A null value means delete. Deleting a name that was never stored reports false, and
            // after the delete, getNamedValue falls back to the launch parameter again, not to
            // null.
            if (value == null)
            {
                if (!exists)
                {
                    return false;
                }

                // a null value deletes the entry, which must exist for this case
                return _dictNamedValuesByName.Remove(nameIndex);
            }

            // Add is used only when the key is absent, because Add throws on a duplicate key. The
            // indexer overwrites an existing entry.
            if (!exists)
            {
                _dictNamedValuesByName.Add(nameIndex, value);
            }
            else
            {
                _dictNamedValuesByName[nameIndex] = value;
            }

            return true;
        }
    }
}
