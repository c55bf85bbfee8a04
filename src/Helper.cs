using System;

namespace PririTor
{
	//  Helper Classes

    // Excel Com Object Helper
    public class Helper
    {
        // Releases the COM Object
        public static int ReleaseComObject(object o)
        {
            // An empty string is passed as the object id when the caller has none.
            return SAS.FM.Common.COMObjectReference.ReleaseComObject(o, "");
        }
        // Releases the COM Object and remove the refecence
        public static int ReleaseComObject(string objID, object o)
        {
            // The id is passed second to the shared releaser, reversing this method's order.
            return SAS.FM.Common.COMObjectReference.ReleaseComObject(o, objID);
        }

    }
}
