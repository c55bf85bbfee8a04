using System;
using System.Runtime.InteropServices;

namespace PririTor
{
    /// <summary>
    /// Provides access to the CDA functions through late-bound dispatch invocation.
    ///
    /// These functions correspond to the CDA (Cube Data Access) functions in the Java
    ///  Office Integration Server's FmlExec interface.  Please check the OIS documentation
    ///  for details.
    /// </summary>
    [Guid("4CF35968-CEAD-4171-9DC8-73DEE4723AEE"),
    ComVisible(true), 
    InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface CDAInterfaces
    {
        /// <summary>
        /// Returns the name associated with a given member.
        /// </summary>
        /// <param name="resultsModel">Cube model name.</param>
        /// <param name="dimension">Dimension name.</param>
        /// <param name="member">Member name.</param>
        /// <returns>Member name.</returns>
        string CDAName(string resultsModel, string dimension, string member);

        /// <summary>
        /// Returns the description associated with given dimension/member pair.
        /// </summary>
        /// <param name="resultsModel">Cube model tag.</param>
        /// <param name="dimension">Dimension tag.</param>
        /// <param name="member">Member tag.</param>
        /// <returns>Description, or empty string if none is available.</returns>
        string CDADesc(string resultsModel, string dimension, string member);

        /// <summary>
        /// Returns the value of the requested property for the given dimension/member pair.
        /// </summary>
        /// <param name="resultsModel">Cube model tag.</param>
        /// <param name="dimension">Dimension tag.</param>
        /// <param name="member">Member tag.</param>
        /// <param name="propertyName">Property name.</param>
        /// <returns>Value of the property, or empty string if none.</returns>
        string CDAProperty(string resultsModel, string dimension, string member, string propertyName);

        /// <summary>
        /// Returns the value of a cell in the given cube whose currency can be converted.
        ///
        /// If the value cannot be converted, #VALUE! is returned in fmla cube; #NA! is
        ///  returned in fmlaa; no value is returned by the direct cube functions.
        /// </summary>
        /// <param name="cube">Cube name that contains the given rate (source cube).</param>
        /// <param name="rateType">Rate type name in source cube or AVERAGE, BEGIN or END.</param>
        /// <param name="fromCurrency">Currency name in source cube.</param>
        /// <param name="toCurrency">Currency name in destination cube.</param>
        /// <param name="analysisMember">Analysis member name (non-currency) in destination cube.</param>
        /// <param name="timeMember">Time member name in destination cube.</param>
        /// <returns>Numeric value in destination cube after conversion, or #NA! or #VALUE!.</returns>
        double CDAXRate(string cube, string rateType, string fromCurrency, string toCurrency, string analysisMember, string timeMember);

        /// <summary>
        /// Returns the value of a cell in the given cube.
        ///
        /// If the value cannot be converted, #VALUE! is returned in fmla cube; #NA! is
        ///  returned in fmlaa; no value is returned by the direct cube functions.
        /// </summary>
        /// <param name="cube">Cube name.</param>
        /// <param name="dimensionMemberTuples">Set of dimension, member name performing the coordinates.</param>
        /// <returns>Numeric value of the retrieved cell.</returns>
        double CDAGet(string cube, string[] dimensionMemberTuples);

        /// <summary>
        /// Returns the rate for a given cell in a source cube to a destination cube's currency using the given rate type.
        ///
        /// If the value cannot be converted, #VALUE! is returned in fmla cube; #NA! is
        ///  returned in fmlaa; no value is returned by the direct cube functions.
        /// </summary>
        /// <param name="cube">Cube name from where to retrieve the rate.</param>
        /// <param name="rateType">Rate type name in source cube.</param>
        /// <param name="rateMember">Member column to retrieve the rate from (either from, to, or weight).</param>
        /// <param name="analysisMember">Analysis member name in destination cube that is used to lookup a specific rate in the source cube.</param>
        /// <param name="timeMember">Time member name in destination cube that is used to lookup a specific rate in the source cube.</param>
        /// <param name="dimensionMemberTuples">Set of dimension, member name performing the coordinates.</param>
        /// <returns>Numeric value of the retrieved rate.</returns>
        double CDARate(string cube, string rateType, string rateMember, string analysisMember, string timeMember, string[] dimensionMemberTuples);

        /// <summary>
        /// Returns the value of a cell in a source cube converted from its currency to the destination cube's currency using the given rate type.
        ///
        /// If the value cannot be converted, #VALUE! is returned in fmla cube; #NA! is
        ///  returned in fmlaa; no value is returned by the direct cube functions.
        /// </summary>
        /// <param name="cube">Cube name from where to retrieve the rate.</param>
        /// <param name="rateType">Rate type name in source cube.</param>
        /// <param name="rateMember">Member column to retrieve the rate from (either from or to).</param>
        /// <param name="fromCurrency">Currency name in source cube.</param>
        /// <param name="toCurrency">Currency name in destination cube.</param>
        /// <param name="analysisMember">Analysis member name in destination cube that is used to lookup a specific rate in the source cube.</param>
        /// <param name="timeMember">Time member name in destination cube that is used to lookup a specific rate in the source cube.</param>
        /// <param name="dimensionMemberTuples">Set of dimension, member name performing the coordinates.</param>
        /// <returns>Numeric value of the retrieved cell from the source cube after conversion.</returns>
        double CDACXRate(string cube, string rateType, string rateMember, string fromCurrency, string toCurrency, string analysisMember, string timeMember, string[] dimensionMemberTuples);

        /// <summary>
        /// Returns the scale assigned to a given table.  The logic works as follows:
        ///  1) if the table specifies a scale, that value is used.
        ///  2) otherwise, if the cube/measures specify a scale, that value is used.
        ///  3) otherwise, if the application-wide default is a reasonable value, that value is used.
        ///  4) otherwise, a scale of 1 is assumed (ie, no scaling occurs).
        /// </summary>
        /// <param name="tableName">The table name.</param>
        /// <returns>The scale assigned to the table.</returns>
        double TableScale(string tableName);

        /// <summary>
        /// Returns the credit/negative display coding assigned to a given table.  The logic works as follows:
        ///  1) if the table specifies a scale, that value is used.
        ///  2) otherwise, if the cube/measures specify a scale, that value is used.
        ///  3) otherwise, if the application-wide default is a reasonable value, that value is used.
        ///  4) otherwise, 1 is assumed;
        /// </summary>
        /// <param name="tableName">The table name.</param>
        /// <returns>The CDN assigned to the table.</returns>
        double TableCreditNeg(string tableName);

        /// <summary>
        /// Returns the debit/positive display coding assigned to a given table.  The logic works as follows:
        ///  1) if the table specifies a scale, that value is used.
        ///  2) otherwise, if the cube/measures specify a scale, that value is used.
        ///  3) otherwise, if the application-wide default is a reasonable value, that value is used.
        ///  4) otherwise, 1 is assumed;
        /// </summary>
        /// <param name="tableName">The table name.</param>
        /// <returns>The DPP assigned to the table.</returns>
        double TableDebitPos(string tableName);

        /// <summary>
        /// Returns the current value of the given name in the form of a string.
        /// </summary>
        /// <param name="name">Name in Named Values section of form objectName_attributeName (eg, FmlaPane_height).</param>
        /// <returns>Value of the name, or empty string if none could be found.</returns>
        string GetNamedValue(string name);
    }
}
