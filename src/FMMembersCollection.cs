/*
 * Gives COM clients an FMMember-typed indexer over FMCollections storage, translating each key
 * before calling the base indexer. An FMMember key is replaced by its Code, and short, int or
 * string keys pass through unchanged; a null key or any other type logs an info message and
 * returns null, as does a lookup that yields null.
 */
namespace PririTor
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Strongly Type Collection for FMMembers. Members are stored in the hierarchy. Hierarchies are stored in the query. Queries are stored in the tables.
    /// </summary>
    [ComVisible(true)]
    [Guid("12045B82-F534-496e-9738-285EE448E7A5")]
    [ClassInterface(ClassInterfaceType.None)]
    [Serializable()]
    public class FMMembersCollection : FMCollections, _FMMembersCollections
    {

        /// <summary>
        /// The new modifier hides the base indexer only for callers typed as FMMembersCollection;
        /// through an FMCollections reference the base indexer runs without this key handling. A
        /// long key such as 5L returns null.
        /// </summary>
        public new FMMember this[object item]
        {
            get
            {
                FMMember fmm = null;

                if (item == null)
                {
                    Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMHierarchy: Members Property error. Invalid item: Null. Returning Null.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_LEVEL_INFO);
                    return fmm;
                }

                if (item is FMMember)
                {
                    item = ((FMMember)item).Code;
                    fmm = (FMMember)base[item];
                }
                else if (item is short || item is int || item is string)
                {
                    fmm = (FMMember)base[item];
                }
                else
                {
                    Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMHierarchy: Members Property error. Invalid type: " + item.GetType() + ". Use Integer, String or FMMember. Returning Null.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_LEVEL_INFO);
                    return fmm;
                }

                if (fmm == null)
                {
                    Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessage("FMHierarchy: Member not found. Returning Null.", Com.Sas.Ses.OfficeIntegration.Model.Global.DebugMessageLevel.DEBUG_LEVEL_INFO);
                }

                return fmm;
            }
        }
    }
}
