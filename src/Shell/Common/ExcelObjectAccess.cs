using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;

namespace SAS.FM.Common
{
    /// <summary>
    /// Holds one Excel object for the length of a using block and releases its COM reference when disposed,
    /// so that the add-in does not keep Excel objects alive.
    /// </summary>
    public class ExcelTypeWrapper<T> : IDisposable
    {
        private readonly string _caller;

        public ExcelTypeWrapper(T excelObject, string caller = null)
        {
            this.excelObject = excelObject;
            _caller = caller;
        }

        public T excelObject { get; private set; }

        public void Dispose()
        {
            if (excelObject != null)
                COMObjectReference.ReleaseComObject(excelObject, _caller ?? typeof(T).Name);
            excelObject = default(T);
        }
    }

    /// <summary>
    /// Enumerates the items of an Excel collection (Workbooks, Sheets) that are of type T; other items (a chart
    /// sheet among worksheets) are skipped.
    /// </summary>
    public class COMObjectAccessIterator<T> : IEnumerable<T>
    {
        protected object _collection;

        public COMObjectAccessIterator(object collection)
        {
            _collection = collection;
        }

        public IEnumerator<T> GetEnumerator()
        {
            IEnumerable items = _collection as IEnumerable;
            if (items == null)
                yield break;
            foreach (object item in items)
            {
                if (item is T)
                    yield return (T)item;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// An Excel collection taken for a using block: enumerable, and released when disposed.
    /// </summary>
    public class ExcelCollection<T> : COMObjectAccessIterator<T>, IDisposable
    {
        public ExcelCollection(object collection)
            : base(collection)
        {
        }

        /// <summary>The underlying Excel collection object.</summary>
        public object collection
        {
            get { return _collection; }
        }

        public void Dispose()
        {
            if (_collection != null)
                COMObjectReference.ReleaseComObject(_collection, typeof(T).Name + "s");
            _collection = null;
        }
    }

    /// <summary>
    /// Releases COM references. Objects that are not COM objects (the in-process Excel) hold no reference count,
    /// so 0 is returned for them.
    /// </summary>
    public static class COMObjectReference
    {
        /// <summary>Returns the remaining reference count of the object (0 when released or not a COM object).</summary>
        public static int ReleaseComObject(object o, string name)
        {
            if (o == null || !Marshal.IsComObject(o))
                return 0;
            try
            {
                return Marshal.ReleaseComObject(o);
            }
            catch (Exception ex)
            {
                CommonGlobal.TraceException(ex, "ReleaseComObject " + name, CommonGlobal.DebugMessageLevel.HIGH_VERBOSITY);
                return 0;
            }
        }
    }

    /// <summary>
    /// The eoa_* accessors: each reads one Excel object and hands it back in a wrapper that releases it when the
    /// using block ends. The optional caller names the place that asks, for the debug trace.
    /// </summary>
    public static class ExcelObjectAccessExtensions
    {
        private static ExcelTypeWrapper<T> wrap<T>(Func<T> read, string caller)
        {
            try
            {
                return new ExcelTypeWrapper<T>(read(), caller);
            }
            catch (COMException ex)
            {
                CommonGlobal.TraceException(ex, caller ?? typeof(T).Name, CommonGlobal.DebugMessageLevel.HIGH_VERBOSITY);
                return new ExcelTypeWrapper<T>(default(T), caller);
            }
        }

        public static ExcelTypeWrapper<Workbook> eoa_ActiveWorkbook(this Application app, string caller = null)
        {
            return wrap(() => app.ActiveWorkbook, caller);
        }

        public static ExcelTypeWrapper<Worksheet> eoa_ActiveSheet(this Application app, string caller = null)
        {
            return wrap(() => (object)app.ActiveSheet as Worksheet, caller);
        }

        public static ExcelTypeWrapper<Worksheet> eoa_ActiveSheet(this Workbook wb, string caller = null)
        {
            return wrap(() => (object)wb.ActiveSheet as Worksheet, caller);
        }

        public static ExcelTypeWrapper<Range> eoa_ActiveCell(this Application app, string caller = null)
        {
            return wrap(() => app.ActiveCell, caller);
        }

        public static ExcelCollection<Workbook> eoa_Workbooks(this Application app, string caller = null)
        {
            return new ExcelCollection<Workbook>(app.Workbooks);
        }

        public static ExcelTypeWrapper<Application> eoa_Application(this Workbook wb, string caller = null)
        {
            return wrap(() => wb.Application, caller);
        }

        public static ExcelTypeWrapper<Application> eoa_Application(this Worksheet ws, string caller = null)
        {
            return wrap(() => ws.Application, caller);
        }

        public static ExcelTypeWrapper<Application> eoa_Application(this Range range, string caller = null)
        {
            return wrap(() => range.Application, caller);
        }

        public static ExcelTypeWrapper<Worksheet> eoa_Worksheet(this Range range, string caller = null)
        {
            return wrap(() => range.Worksheet, caller);
        }

        /// <summary>The sheet's parent (its workbook), as an object.</summary>
        public static ExcelTypeWrapper<object> eoa_Parent(this Worksheet ws, string caller = null)
        {
            return wrap(() => (object)ws.Parent, caller);
        }

        public static ExcelCollection<Worksheet> eoa_Worksheets(this Workbook wb, string caller = null)
        {
            return new ExcelCollection<Worksheet>(wb.Worksheets);
        }

        /// <summary>Adds a worksheet to the workbook whose sheets the collection holds.</summary>
        public static ExcelTypeWrapper<Worksheet> eoa_Add(this ExcelCollection<Worksheet> worksheets, string caller = null)
        {
            return wrap(() => (Worksheet)((Sheets)worksheets.collection).Add(), caller);
        }

        public static ExcelTypeWrapper<Workbook> eoa_Open(this ExcelCollection<Workbook> workbooks, string fileName, bool updateLinks, bool readOnly, string caller = null)
        {
            return wrap(() => ((Workbooks)workbooks.collection).Open(fileName, updateLinks, readOnly), caller);
        }

        /// <summary>The workbook's server connection.</summary>
        public static ServerConnection Server(this Workbook wb)
        {
            return Addin.Server(wb);
        }

        /// <summary>Puts a value, or an array of values for a larger range, into the range.</summary>
        public static void setValue(this Range range, object value)
        {
            range.Value2 = value;
        }

        public static object getValue(this Range range)
        {
            return range.Value2;
        }
    }
}
