/*
 * Sets a public instance property by name through reflection, passing the en-US culture (LCID
 * 1033) so the call runs under that locale rather than the current one.
 */
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace PririTor
{
	public class ExcelPropertyInternationalHelper
	{
		#region Public Static Methods
		/// <summary>
		/// Returns whatever InvokeMember returns for the setter; args carries the value to assign.
		/// </summary>
		public static object setPropertyInternational(object target, string name, params object[] args)
		{
			// get en-US culture
			var usCulture = new System.Globalization.CultureInfo(1033);
			// set property
			return target.GetType().InvokeMember(name, System.Reflection.BindingFlags.Instance |
				System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.SetProperty, null, target, args, usCulture);
		}
		#endregion
	}
}
