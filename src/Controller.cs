/*
 * Defines two building blocks for add-in commands. Controller only stores a parent link and
 * supplies three refresh hooks that do nothing. ControllerVerb wraps a Verb and adds toolbar and
 * menu display flags. If the wrapped verb is a cascade, it also builds a matching tree of child
 * ControllerVerbs. The two getVerb overloads walk that tree depth first, matching by id or by tag.
 * Every constructor except the default one calls initialize before anything writes through verb.
 */
using System;
using Com.Sas.Ses.OfficeIntegration.View;
using SAS.FM.Common;
using SAS.FM.ExcelAddin;
using SAS.Shared.MSOffice;
using AMOXL = SAS.Shared.MSOffice.AMOXL;


namespace PririTor
{
    #region Class Controller

    /// <summary>
    /// This a the main class for controller.cs module.  This class contains all
    /// the generic informaion for all plug-ins.
    /// </summary>
    public class Controller : RefreshEventInterface
    {
		#region Members

        /// <summary>
        /// Parent controller, stored exactly as passed to the constructor, including null.
        /// </summary>
        private Controller _parent; 
        public Controller parent
        {
            get
            {
                return _parent;
            }
            set
            {
                _parent = value;
            }
        }



        #endregion 
        #region Constructor
        /// <summary>
        /// Constructor 
        /// </summary>
		public Controller(Controller parent)
        {
            this.parent = parent;
        }
        #endregion
        #region Public Methods

		// RefreshEventIntf implementation
		public virtual void preRefresh(){}
		/// <summary>
		/// All three hooks are empty, so a subclass overrides only the refresh stages it needs and
		/// the others stay no-ops.
		/// </summary>
		public virtual void onRefresh(){}
		public virtual void postRefresh(){}


        #endregion
    }

    #endregion // Class Controller

    #region Class ControllerVerb

    /// <summary>
    /// Class ControllerVerb contains all the information of the generic services.
    /// </summary>
    public class ControllerVerb
    {
        #region Members
        private bool _separatorBefore; 
        /// <summary>
        /// Gets and sets separatorBefore value.
        /// </summary>
        public bool separatorBefore
        {
            get
            {
                return _separatorBefore;
            }
            set
            {
                _separatorBefore = value;
            }
        }

        private bool _toolbarSeparatorBefore; 
        /// <summary>
        /// Gets and sets toolbarSeparatorBefore value.
        /// </summary>
        public bool toolbarSeparatorBefore
        {
            get
            {
                return _toolbarSeparatorBefore;
            }
            set
            {
                _toolbarSeparatorBefore = value;
            }
        }

        private int _toolbarIcon; 
        /// <summary>
        /// Gets and sets toolbarIcon value.
        /// </summary>
        public int toolbarIcon
        {
            get
            {
                return _toolbarIcon;
            }
            set
            {
                _toolbarIcon = value;
            }
        }

        private bool _exposeOnToolbar; 
        /// <summary>
        /// Gets and sets exposeOnToolbar value.
        /// </summary>
        public bool exposeOnToolbar
        {
            get
            {
                return _exposeOnToolbar;
            }
            set
            {
                _exposeOnToolbar = value;
            }
        }

        /// <summary>
        /// Defaults to true while the toolbar flags default to false, so a verb built with the
        /// default constructor is set up for the menu only.
        /// </summary>
        private bool _exposeOnMenu = true; 
        /// <summary>
        /// Gets and sets exposeOnMenu value.
        /// </summary>
        public bool exposeOnMenu
        {
            get
            {
                return _exposeOnMenu;
            }
            set
            {
                _exposeOnMenu = value;
            }
        }


        /// <summary>
        /// There is no setter; only initialize assigns it, so the default constructor leaves it
        /// null and both getVerb overloads then return null.
        /// </summary>
        private Com.Sas.Ses.OfficeIntegration.View.Verb _verb; 
        /// <summary>
        /// Gets verb value.
        /// </summary>
        public Com.Sas.Ses.OfficeIntegration.View.Verb verb
        {
            get
            {
                return _verb;
            }
        }

        /// <summary>
        /// Stays null unless the wrapped verb is a cascade with at least one child, so callers must
        /// check for null before iterating.
        /// </summary>
        private ControllerVerb[] _childVerbs; 
        /// <summary>
        /// Gets childVerbs value.
        /// </summary>
        public ControllerVerb[] childVerbs
        {
            get
            {
                return _childVerbs;
            }
        }

        private AMOXL.Range _cell; 
        /// <summary>
        /// Gets and sets cell value.
        /// </summary>
        public AMOXL.Range cell
        {
            get
            {
                return _cell;
            }
            set
            {
                _cell = value;
            }
        }

        #endregion
        #region Constructor Methods

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ControllerVerb(){}

		/// <summary>
		/// Constructor
		/// </summary>
        public ControllerVerb(Com.Sas.Ses.OfficeIntegration.View.Verb v)
        {
            // Wraps v and recursively builds the child ControllerVerbs when v is a cascade.
            initialize(v);
        }

		/// <summary>
		/// Constructor
		/// </summary>
        public ControllerVerb(
            bool  exposeOnToolBar,
            int toolbarIcon,
            bool separatorBefore,
            string name,
            verbFunction act,
            string tag,
            int id,
            bool enabled,
            bool toolbarSeparatorBefore=false,
            bool exposeOnMenu=true,
            bool requiresWorkBook = true)
        {
            // initialize has to run before the assignments below, because they write through verb,
            // which is null until initialize sets it.
            Verb v = new Verb();
            initialize( v );

            this.exposeOnToolbar = exposeOnToolBar;
            this.toolbarIcon = toolbarIcon;
            this.separatorBefore = separatorBefore;

            // Name, action, tag, id, enabled state and the workbook requirement go onto the
            // wrapped Verb, while the toolbar and menu flags stay on this wrapper.
            verb.name = name;
            verb.act = act;
            verb.tag = tag;
            verb.id = id;
            verb.enabled = enabled;
            this.toolbarSeparatorBefore = toolbarSeparatorBefore;
            this.exposeOnMenu = exposeOnMenu;
            verb.requiresWorkBook = requiresWorkBook;
        }

		/// <summary>
		/// Constructor
		/// </summary>
        public ControllerVerb(
            bool exposeOnToolBar,
            int toolbarIcon,
            Verb.parentMenu parentMenu, 
            bool separatorBefore,
            string name,
            verbFunction act,
            string tag,
            int id,
            bool enabled = true,
            bool toolbarSeparatorBefore = false,
            bool exposeOnMenu = true,
            bool requiresWorkBook = true):
            this(exposeOnToolBar, toolbarIcon, separatorBefore, name, act,
                 tag, id, enabled, toolbarSeparatorBefore, exposeOnMenu,
                 requiresWorkBook)
        {
            // The chained constructor has already run, so verb exists here; unlike the other
            // overload, enabled defaults to true.
            verb.ParentMenu = parentMenu;
        }


        #endregion
        #region Verb Methods
        /// <summary>
        /// Make this verb a top or cascading verb.
        /// </summary>
        public void makeTCVerb( string actName )
        {
            // Delegates to the wrapped verb, so it requires an instance built with a Verb; with
            // the default constructor verb is null.
            verb.makeTCVerb(actName);
        }
        #endregion

        #region Private Methods
        private void initialize(Com.Sas.Ses.OfficeIntegration.View.Verb v)
        {
            _verb = v;
            // The cast to VerbCascade happens only when the type says cascade. Each child is
            // wrapped with the one-argument constructor, which recurses to any depth and leaves
            // the child's display flags at their defaults.
            if(verb.type == verbType.TYPE_CASCADE)
            {
                Verb[] verbs = ((Com.Sas.Ses.OfficeIntegration.View.VerbCascade)verb).childVerbs;
                // A null or empty child array leaves _childVerbs null rather than an empty array.
                if(verbs != null && verbs.Length != 0)
                {
                    _childVerbs = new ControllerVerb[verbs.Length];
                    for (int i = 0; i < verbs.Length; i++)
                        _childVerbs[i]= new ControllerVerb(verbs[i]);
                }
            }
        }

        /// <summary>
        /// Searches this tree for the verb with the specified id
        /// </summary>
        public Com.Sas.Ses.OfficeIntegration.View.Verb getVerb(int ID)
        {
            // Preorder search: this node is checked before its children, and children are searched
            // in array order, so the first match wins. Example: root id 1 with children A (id 5)
            // and B (id 5) returns A for getVerb(5).
            if (verb == null)
                return null;

            if (verb.id == ID)
                return verb;
            else
            {
                // A leaf that doesn't match ends this branch.
                if (childVerbs == null || childVerbs.Length == 0)
                    return null;
                else
                {
                    Com.Sas.Ses.OfficeIntegration.View.Verb v;
                    foreach( ControllerVerb v1 in childVerbs)
                    {
                        v=v1.getVerb(ID);
                        if(v!=null)
                            return v;
                    }
                }
                // Reached only when no child subtree held the id.
                return null;
            }
        }

        /// <summary>
        /// Searches this tree for the verb with the specified tag
        /// </summary>
        public Com.Sas.Ses.OfficeIntegration.View.Verb getVerb(string tag)
        {
            if (verb == null)
                return null;

            // String.CompareTo uses the current culture's comparison. A null argument never
            // matches, because CompareTo(null) returns 1.
            if (verb.tag.CompareTo(tag) == 0 )
                return verb;
            else
            {
                if (childVerbs == null || childVerbs.Length == 0)
                    return null;
                else
                {
                    Com.Sas.Ses.OfficeIntegration.View.Verb v;
                    foreach( ControllerVerb v1 in childVerbs)
                    {
                        // Uses the same depth-first order as the id search, so with duplicate tags
                        // the first one in preorder is returned.
                        v=v1.getVerb(tag);
                        if(v!=null)
                            return v;
                    }
                }
                // Reached only when no child subtree held the tag.
                return null;
            }
        }

        #endregion
    }
    #endregion // Class ControllerVerb
}
