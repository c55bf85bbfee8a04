/*
 * Exposes through COM a collection of FMCrossing objects whose indexer accepts several key kinds
 * and resolves each one to a lookup in the base FMCollections indexer. An FMCrossing argument is
 * reduced to its Code. A two-dimensional string array of hierarchy names becomes a crossing code
 * through the _cube reference. Int16, Int32 and string keys pass straight through. A null key, an
 * unsupported key type or a failed lookup logs a debug message and gives null.
 */
using System;
using System.Runtime.InteropServices;
using Com.Sas.Ses.OfficeIntegration.Model;
using PririTor;

namespace PririTor
{
    [ClassInterfaceAttribute(ClassInterfaceType.None), ComVisibleAttribute(true)]
    [Guid("E1C4A980-D7F3-4668-996F-5213B4E37D2C")]
    public class FMCrossingsCollection: FMCollections, _FMCrossingsCollections
    {
        // reference cube object (for creating CRNs from Hierarchies names)
        public FMCube _cube;

        public new FMCrossing this[object item]
        {
            get
            {
                FMCrossing oCrossing = null;

                // Check Invalid Index
                if (item == null)
                {
                    Global.DebugMessage("FMTable/FMCube: Cube Property error. Invalid item: Null. Returning Null.", Global.DebugMessageLevel.USER_LEVEL);
                    return oCrossing;
                }

                // Case FMCrossing as Parameter
                if (item is FMCrossing)
                {
                    // Re-keys by the crossing's Code, so the entry stored in this collection is
                    // returned, not the object passed in.
                    item = ((FMCrossing)item).Code;
                    oCrossing = (FMCrossing)base[item];
                }
                // If Array (Matrix of Hierarchies)
                else if (item is Array)
                {
                    // The array must be a string[,]; a null or empty code from createCode yields
                    // null, which then logs "not found" below.
                    string sCrossing = _cube.createCode((string[,])item, null);
		            if(sCrossing == null || sCrossing.Length < 1)
			            oCrossing =null;
		            else
			            oCrossing = (FMCrossing)base[sCrossing];
                }
                //  Dispatch By Index Type
                else if (item is Int16 || item is Int32 || item is System.String)
                {
                    oCrossing = (FMCrossing)base[item];
                }
                else
                {
                    // Other key types, such as Int64 or double, are rejected here and never reach
                    // the base indexer.
                    Global.DebugMessage("FMTable/FMCube: Table/Cube Property error. Invalid type: " + item.GetType() + 
                        ". Use Integer, String, Array or FMCrossing. Returning Null.", Global.DebugMessageLevel.USER_LEVEL);    
                    return oCrossing;
                }
                // Every dispatch branch that does a lookup reaches this point, so a missing code
                // and an empty array-derived code log the same message.
                if (oCrossing == null)
                {
                    Global.DebugMessage("FMTable/FMCube: Crossing not found. Returning Null.", Global.DebugMessageLevel.USER_LEVEL);
                }
                return oCrossing;
            }
        }
    }
}
