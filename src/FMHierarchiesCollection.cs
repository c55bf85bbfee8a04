/*
 * Exposes through COM a collection of FMHierarchy objects whose indexer narrows several key kinds
 * to a base FMCollections lookup. An FMHierarchy argument is replaced by its Code. The resulting
 * Int16, Int32 or string key selects the base entry, which is cast to FMHierarchy. A null key, any
 * other type or a missing entry logs a debug message and returns null.
 */
using System;
using System.Runtime.InteropServices;
using Com.Sas.Ses.OfficeIntegration.Model;
using PririTor;

namespace PririTor
{
    [ClassInterfaceAttribute(ClassInterfaceType.None), ComVisibleAttribute(true)]
    [Guid("F110C8CC-0B75-45ea-8657-8472D4332790")]
    public class FMHierarchiesCollection: FMCollections, _FMHierarchiesCollections
    {
        public new FMHierarchy this[object item]
        {
            get
            {
                FMHierarchy oHierarchy = null;

                // Check Invalid Index
                if (item == null)
                {
                    Global.DebugMessage("FMTable/FMCube: Hierarchies Property error. Invalid item: Null. Returning Null.", Global.DebugMessageLevel.USER_LEVEL);
                    return oHierarchy;
                }

                if (item is FMHierarchy)
                {
                    // Unlike the crossings indexer, this only swaps the key and falls through, so
                    // the Code itself must be an Int16, Int32 or string to pass the type check
                    // below.
                    item = ((FMHierarchy)item).Code;
                }
                //  Dispatch By Index Type
                if (item is Int16 || item is Int32 || item is System.String)
                {
                    oHierarchy = (FMHierarchy)base[item];
                }
                else
                {
                    Global.DebugMessage("FMTable/FMCube: Hierarchies Property error. Invalid type: " + item.GetType() + ". Use Integer, String or FMMember. Returning Null.", 
                        Global.DebugMessageLevel.USER_LEVEL);
                    return oHierarchy;
                }
                if (oHierarchy == null)
                {
                    Global.DebugMessage("FMTable/FMCube: Hierarchy not found. Returning Null.", Global.DebugMessageLevel.USER_LEVEL);
                }

                return oHierarchy;
            }
        }
    }
}
