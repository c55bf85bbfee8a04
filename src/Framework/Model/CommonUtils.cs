using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace Com.Sas.Ses.OfficeIntegration.Model
{
    /// <summary>Helpers of the framework: render chunks, write-back return codes, bits and id lists.</summary>
    public static class CommonUtils
    {
        /// <summary>Results of a write-back step (pre-processing, the server's answer, post-processing).</summary>
        public enum WriteBackReturn
        {
            /// <summary>
            /// These names share the value 0 and compare equal. A switch can list only one name per
            /// value, which is why the other aliases are not cases below.
            /// </summary>
            Success = 0, Succeeded = 0, eSuccess = 0, WRITEBACK_RETURN_NO_ERROR = 0, PREPROCESS_SUCCESS = 0,
            /// <summary>
            /// NotEditable is an alias of FailureNotUpdateable, and FailureNoDataValue takes the
            /// next value (NO_CUBE 1, FailureNotUpdateable 2, FailureNoDataValue 3). Inserting a
            /// member here shifts every later value.
            /// </summary>
            NO_CUBE, FailureNotUpdateable, NotEditable = FailureNotUpdateable, FailureNoDataValue, FailureDataProtection,
            FailureValueUnchanged, FailureFormWillNotCalculateWithXRates, FailureTableWillNotCalculateWithXRates,
            FailureFormLocked, FM_FAILURE_FORM_ALREADY_LOCKED, FailureReadOnly_WBFailed, FailureWBStopped_ReadOnly,
            FailureWBStopped_WBFailed, FailureWBStopped_SparseNotEntered, FailureSecurityError,
            FailureServerRejectedCheckCellScript, FailureCalculateIndexScriptInternalError,
            FailureAdjustDoesNotExistInComposition, FailureAdjustInvalidForRecalculatedAggregation,
            DisplayMessageOnFailure, FailureOther,
        }

        /// <summary>Counts of failures by code, kept by the write-back that is running.</summary>
        public static Dictionary<WriteBackReturn, int> failureDict = new Dictionary<WriteBackReturn, int>();

        /// <summary>A rectangle of cells (zero- or sheet-based, inclusive ends).</summary>
        public class RenderChunk
        {
            public int row, column, erow, ecolumn;
            public RenderChunk(int row, int column, int erow, int ecolumn) { this.row = row; this.column = column; this.erow = erow; this.ecolumn = ecolumn; }
            public override string ToString() { return "(" + row + "," + column + ")-(" + erow + "," + ecolumn + ")"; }
        }

        /// <summary>A rectangle of cells that all hold the same value.</summary>
        public class RenderChunkValue<T> : RenderChunk
        {
            public T value;
            public RenderChunkValue(int row, int column, int erow, int ecolumn, T value) : base(row, column, erow, ecolumn) { this.value = value; }
        }

        /// <summary>One cell position.</summary>
        public class RenderPoint
        {
            public int row, column;
            public RenderPoint(int row, int column) { this.row = row; this.column = column; }
        }

        /// <summary>
        /// Splits a 2D array into rectangles of equal values (greedy: grow right, then down), grouped by value.
        /// Cells that hold emptyValue (when hasEmptyValue) belong to no rectangle. mostFrequentValue is the value of
        /// the largest rectangle, largestChunk its number of cells (0 when there is none).
        /// </summary>
        public static Dictionary<T, List<RenderChunkValue<T>>> chunk2DArrayByValue<T>(T[,] array, bool hasEmptyValue, T emptyValue, out T mostFrequentValue, out int largestChunk)
        {
            var result = new Dictionary<T, List<RenderChunkValue<T>>>();
            mostFrequentValue = emptyValue;
            largestChunk = 0;
            // A null array gives an empty result, with emptyValue and 0 as the out values.
            if (array == null) return result;
            var eq = EqualityComparer<T>.Default;
            int nr = array.GetLength(0), nc = array.GetLength(1);
            bool[,] used = new bool[nr, nc];
            for (int r = 0; r < nr; r++)
            {
                for (int c = 0; c < nc; c++)
                {
                    if (used[r, c]) continue;
                    T v = array[r, c];
                    // Null cells are always skipped, even when hasEmptyValue is false, because a
                    // null cannot be a key of the result dictionary.
                    if ((hasEmptyValue && eq.Equals(v, emptyValue)) || v == null) { used[r, c] = true; continue; }
                    int ec = c;
                    while (ec + 1 < nc && !used[r, ec + 1] && eq.Equals(array[r, ec + 1], v)) ec++;
                    int er = r;
                    while (er + 1 < nr)
                    {
                        bool same = true;
                        // A lower row joins only if every cell across the full width c..ec is
                        // unused and equal, so each rectangle stays solid.
                        for (int k = c; k <= ec && same; k++) same = !used[er + 1, k] && eq.Equals(array[er + 1, k], v);
                        if (!same) break;
                        er++;
                    }
                    // Cells are marked before the scan moves on, so no rectangle found later
                    // reuses them.
                    for (int i = r; i <= er; i++) for (int k = c; k <= ec; k++) used[i, k] = true;
                    if (!result.TryGetValue(v, out var list)) result[v] = list = new List<RenderChunkValue<T>>();
                    list.Add(new RenderChunkValue<T>(r, c, er, ec, v));
                    int size = (er - r + 1) * (ec - c + 1);
                    // The comparison is strict, so among rectangles of equal size the first one
                    // found in row-major order sets mostFrequentValue. For [[1,1],[1,2]] the
                    // rectangles are (0,0)-(0,1) and (1,0)-(1,0) of 1 and (1,1)-(1,1) of 2. That
                    // gives largestChunk 2 and mostFrequentValue 1; the value with the most cells
                    // overall may differ.
                    if (size > largestChunk) { largestChunk = size; mostFrequentValue = v; }
                }
            }
            return result;
        }

        /// <summary>Rectangles of equal values of an int array; maxValue is the largest value found.</summary>
        public static Dictionary<int, List<RenderChunkValue<int>>> chunk2DArrayByValue(int[,] array, out int maxValue)
        {
            // Zero is not treated as empty here, so zero cells form rectangles too. maxValue is
            // the largest value that has a rectangle, or 0 when there is none.
            var result = chunk2DArrayByValue<int>(array, false, 0, out int mf, out int lc);
            maxValue = result.Count == 0 ? 0 : result.Keys.Max();
            return result;
        }

        /// <summary>
        /// Every bit of option must be set, and option 0 is never set. With options 6, option 2 is
        /// set and option 3 is not.
        /// </summary>
        public static bool optionSet(int options, int option) { return (options & option) == option && option != 0; }

        /// <summary>
        /// bit is a mask and may hold several bits.
        /// </summary>
        public static int unsetBit(int value, int bit) { return value & ~bit; }

        public static int setBit(int value, int bit) { return value | bit; }

        /// <summary>The text shown for a failed write-back.</summary>
        public static string getWriteBackFailureString(WriteBackReturn code)
        {
            switch (code)
            {
                // Success and every name sharing its value 0 give an empty string. Codes without a
                // case, such as DisplayMessageOnFailure and FailureOther, get the default text.
                case WriteBackReturn.Success: return string.Empty;
                case WriteBackReturn.NO_CUBE: return "The table has no model to write to.";
                case WriteBackReturn.FailureNotUpdateable: return "The cell cannot be updated.";
                case WriteBackReturn.FailureNoDataValue: return "The value entered is not a number.";
                case WriteBackReturn.FailureDataProtection: return "The cell is protected or held.";
                case WriteBackReturn.FailureValueUnchanged: return "The value is unchanged.";
                case WriteBackReturn.FailureFormWillNotCalculateWithXRates: return "The form will not calculate with the exchange rates in place.";
                case WriteBackReturn.FailureTableWillNotCalculateWithXRates: return "The table will not calculate with the exchange rates in place.";
                case WriteBackReturn.FailureFormLocked:
                // FM_FAILURE_FORM_ALREADY_LOCKED has its own value, so it needs its own label
                // beside FailureFormLocked.
                case WriteBackReturn.FM_FAILURE_FORM_ALREADY_LOCKED: return "The form is locked.";
                case WriteBackReturn.FailureReadOnly_WBFailed: return "The form is read-only; the values were not written.";
                case WriteBackReturn.FailureWBStopped_ReadOnly: return "Writing stopped: the form is read-only.";
                case WriteBackReturn.FailureWBStopped_WBFailed: return "Writing stopped after a failure.";
                case WriteBackReturn.FailureWBStopped_SparseNotEntered: return "Writing stopped: values on sparse crossings were not entered.";
                case WriteBackReturn.FailureSecurityError: return "You do not have permission to write to this cell.";
                case WriteBackReturn.FailureServerRejectedCheckCellScript: return "The server rejected the value (cell check).";
                case WriteBackReturn.FailureCalculateIndexScriptInternalError: return "The server could not calculate the value.";
                case WriteBackReturn.FailureAdjustDoesNotExistInComposition: return "The adjustment member is not part of the composition.";
                case WriteBackReturn.FailureAdjustInvalidForRecalculatedAggregation: return "Adjustments are not allowed on a recalculated aggregation.";
                default: return "The value could not be written.";
            }
        }

        public static string getMoreThanOneFailureString(int count)
        {
            return string.Format(CultureInfo.CurrentCulture, "{0} cells failed for the same reason.", count);
        }

        /// <summary>The message for a non-zero lock flag of a form (bit 1 checked out, 2 submitted, 4 locked by another user).</summary>
        public static string getLockedErrorMessage(int lockBitFlag)
        {
            // Bits are checked in this order, so flag 6 reports "submitted". A flag with none of
            // the three bits gets the generic text.
            if ((lockBitFlag & 1) != 0) return "The form is checked out.";
            if ((lockBitFlag & 2) != 0) return "The form has been submitted.";
            if ((lockBitFlag & 4) != 0) return "The form is locked by another user.";
            return "The form is locked.";
        }

        /// <summary>The application type the server expects for a budget mode.</summary>
        public static string getAppTypeString(object budgetMode)
        {
            if (budgetMode is Constants.BudgetMode bm)
            {
                switch (bm)
                {
                    case Constants.BudgetMode.clientv2: return "CLIENT";
                    case Constants.BudgetMode.createv3: return "CREATE";
                    case Constants.BudgetMode.Overlay: return "OVERLAY";
                    default: return "FORM";
                }
            }
            // Any other object uses its own text, upper-cased with invariant rules so the result
            // does not depend on the user's culture. Null counts as a form.
            return budgetMode == null ? "FORM" : budgetMode.ToString().ToUpperInvariant();
        }

        /// <summary>Id lists are kept compact as "a,b,c-d" (runs of consecutive ids as ranges).</summary>
        public static string compressIntArrayToString(int[] ids)
        {
            if (ids == null || ids.Length == 0) return string.Empty;
            // Ids are sorted and made distinct, so [5,1,2,3,3,9] gives "1-3,5,9". Two consecutive
            // ids also become a range, such as "7-8".
            int[] s = ids.OrderBy(i => i).Distinct().ToArray();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                int j = i;
                while (j + 1 < s.Length && s[j + 1] == s[j] + 1) j++;
                if (sb.Length > 0) sb.Append(',');
                sb.Append(s[i].ToString(CultureInfo.InvariantCulture));
                if (j > i) sb.Append('-').Append(s[j].ToString(CultureInfo.InvariantCulture));
                // Jumps to the end of the run; the loop's increment then moves on to the next
                // start.
                i = j;
            }
            return sb.ToString();
        }

        public static int[] uncompressStringToIntArray(string s)
        {
            List<int> ids = new List<int>();
            if (string.IsNullOrEmpty(s)) return ids.ToArray();
            // Commas, semicolons and spaces all separate parts. Ids come back in the order written
            // and duplicates are kept, so only strings made by compressIntArrayToString come back
            // sorted and distinct.
            foreach (string part in s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The search starts at index 1, so a leading minus sign is read as the sign of the
                // first number, not as a range dash. "-3" is one id, and "-3--1" is the range -3
                // to -1.
                int dash = part.IndexOf('-', 1);
                if (dash > 0)
                {
                    // A malformed part makes int.Parse throw. A range whose start exceeds its end
                    // adds nothing.
                    int a = int.Parse(part.Substring(0, dash), CultureInfo.InvariantCulture);
                    int b = int.Parse(part.Substring(dash + 1), CultureInfo.InvariantCulture);
                    for (int i = a; i <= b; i++) ids.Add(i);
                }
                else ids.Add(int.Parse(part, CultureInfo.InvariantCulture));
            }
            return ids.ToArray();
        }
    }

    public static class BaseUtils
    {
        public static string formatStopWatchTime(string operation, long milliseconds)
        {
            // The invariant culture always gives a decimal point: 1234 ms gives "... took 1.234
            // seconds."
            return string.Format(CultureInfo.InvariantCulture, "{0} took {1:0.000} seconds.", operation, milliseconds / 1000.0);
        }
    }

    /// <summary>A list of strings as one string (a key): items joined by '|', with '\' and '|' escaped.</summary>
    public static class StringListPersistence
    {
        public static string encode(string[] items) { return encode(items, true); }

        public static string encode(string[] items, bool escape)
        {
            // A null list gives "", which decode reads back as one empty item.
            if (items == null) return string.Empty;
            // Backslashes are doubled before bars are escaped, so the added backslashes are not
            // doubled again: ["a|b","c"] gives "a\|b|c". Null items become empty strings. Without
            // escaping, a '|' or '\' in an item changes how decode splits it.
            return string.Join("|", items.Select(s => s == null ? string.Empty : (escape ? s.Replace("\\", "\\\\").Replace("|", "\\|") : s)));
        }

        public static string[] decode(string s)
        {
            List<string> items = new List<string>();
            if (s == null) return items.ToArray();
            StringBuilder cur = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A backslash takes the next character literally; a backslash at the very end is
                // kept as itself.
                if (s[i] == '\\' && i + 1 < s.Length) { cur.Append(s[++i]); }
                else if (s[i] == '|') { items.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(s[i]);
            }
            // The last item is added after the loop, so any non-null input, even "", gives at
            // least one item.
            items.Add(cur.ToString());
            return items.ToArray();
        }
    }

    /// <summary>Extension methods of the framework: emptiness tests and the XML form of persisted objects.</summary>
    public static class Extensions
    {
        public static bool isNullOrEmpty<T>(this IEnumerable<T> items)
        {
            if (items == null) return true;
            // A collection's Count is used when there is one; otherwise a single MoveNext is made
            // and the enumerator is disposed.
            if (items is ICollection c) return c.Count == 0;
            if (items is ICollection<T> ct) return ct.Count == 0;
            using (var e = items.GetEnumerator()) return !e.MoveNext();
        }

        private static readonly Dictionary<Type, XmlSerializer> _serializers = new Dictionary<Type, XmlSerializer>();

        private static XmlSerializer serializer(Type t)
        {
            lock (_serializers)
            {
                // Building an XmlSerializer is costly, so one is kept per type. The lock guards
                // the shared static dictionary across threads.
                if (!_serializers.TryGetValue(t, out XmlSerializer s)) _serializers[t] = s = new XmlSerializer(t);
                return s;
            }
        }

        /// <summary>The XML form of an object (XmlSerializer; types with a hand-written form implement IXmlSerializable).</summary>
        public static string toXML<T>(this T obj, bool indent)
        {
            if (obj == null) return null;
            // The runtime type is used, not T, so a derived object is written with its own members
            // and root element.
            Type t = obj.GetType();
            var settings = new XmlWriterSettings { Indent = indent, OmitXmlDeclaration = true };
            using (var sw = new StringWriter(CultureInfo.InvariantCulture))
            {
                using (var xw = XmlWriter.Create(sw, settings))
                {
                    var ns = new XmlSerializerNamespaces();
                    // An empty prefix-to-namespace entry keeps the serializer from adding the xsi
                    // and xsd namespace declarations.
                    ns.Add(string.Empty, string.Empty);
                    serializer(t).Serialize(xw, obj, ns);
                }
                // Read only after the XmlWriter has been disposed, because disposing flushes its
                // output into the StringWriter.
                return sw.ToString();
            }
        }

        public static T fromXML<T>(this string xml)
        {
            if (string.IsNullOrEmpty(xml)) return default(T);
            // The serializer of T reads the XML, so the XML must hold T's root element. Whitespace
            // in text is kept.
            using (var sr = new StringReader(xml))
            using (var xr = XmlReader.Create(sr, new XmlReaderSettings { IgnoreWhitespace = false }))
                return (T)serializer(typeof(T)).Deserialize(xr);
        }

        /// <summary>A copy made through the XML form.</summary>
        public static T deepCopyViaXML<T>(this T obj)
        {
            if (obj == null) return obj;
            // Both directions use the runtime type. Only what XmlSerializer writes is copied:
            // public read/write members without XmlIgnore.
            using (var sr = new StringReader(obj.toXML(false)))
                return (T)serializer(obj.GetType()).Deserialize(sr);
        }
    }

    /// <summary>Per-user settings of the add-in (HKCU\Software\PririTor\Settings; a file beside the user's data where there is no registry).</summary>
    public static class FMSRegistryAccess
    {
        private const string KeyPath = "Software\\PririTor\\Settings";
        private static readonly Dictionary<string, object> _fallback = new Dictionary<string, object>();

        public static object getValue(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    object v = k?.GetValue(name);
                    if (v != null) return v;
                }
            }
            catch (Exception ex) { Global.TraceException(ex, "FMSRegistryAccess.getValue", Global.DebugMessageLevel.DEBUG); }
            // Used when the key or value is missing or the registry throws: the value last set in
            // this process, or null.
            lock (_fallback) return _fallback.TryGetValue(name, out object o) ? o : null;
        }

        /// <summary>
        /// Booleans are stored as the strings "True" and "False", and getValue returns them as
        /// strings.
        /// </summary>
        public static void setValue(string name, bool value) { setValue(name, (object)(value ? "True" : "False")); }

        public static void setValue(string name, object value)
        {
            // The value is kept in memory first, so getValue returns it in this process even when
            // the registry write fails.
            lock (_fallback) _fallback[name] = value;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath)) k?.SetValue(name, value);
            }
            catch (Exception ex) { Global.TraceException(ex, "FMSRegistryAccess.setValue", Global.DebugMessageLevel.DEBUG); }
        }
    }

    public class FMSAccessDeniedException : Exception
    {
        public FMSAccessDeniedException() { }
        public FMSAccessDeniedException(string message) : base(message) { }
        public FMSAccessDeniedException(string message, Exception inner) : base(message, inner) { }
    }
}
