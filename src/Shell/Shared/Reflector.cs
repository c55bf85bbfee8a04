using System;
using System.Globalization;
using System.Reflection;

namespace SAS.Shared.MSOffice
{
    /// <summary>
    /// Late-bound calls on Office objects (properties and methods by name), made with DefaultCulture as Excel's
    /// object model expects. A failing call is traced unless SuppressExceptionReporting is set (by a caller that
    /// expects the failure), and thrown on.
    /// </summary>
    public static class Reflector
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.OptionalParamBinding;

        public static bool SuppressExceptionReporting;

        public static CultureInfo DefaultCulture = CultureInfo.InvariantCulture;

        public static object GetProp(object target, string name, params object[] args)
        {
            try
            {
                return call(target, name, BindingFlags.GetProperty, args);
            }
            catch (MissingMethodException)
            {
                if (args == null || args.Length == 0)
                    throw;
                // An indexed property of the object model may be a get_Name(index) method in .NET.
                return call(target, "get_" + name, BindingFlags.InvokeMethod, args);
            }
        }

        public static void SetProp(object target, string name, params object[] args)
        {
            call(target, name, BindingFlags.SetProperty, args);
        }

        public static object Invoke(object target, string name, params object[] args)
        {
            return call(target, name, BindingFlags.InvokeMethod, args);
        }

        private static object call(object target, string name, BindingFlags kind, object[] args)
        {
            try
            {
                return target.GetType().InvokeMember(name, Flags | kind, null, target, args ?? new object[0], DefaultCulture);
            }
            catch (TargetInvocationException ex)
            {
                report(ex.InnerException ?? ex, name);
                throw ex.InnerException ?? ex;
            }
            catch (Exception ex)
            {
                report(ex, name);
                throw;
            }
        }

        private static void report(Exception ex, string name)
        {
            if (!SuppressExceptionReporting)
                SAS.FM.Common.CommonGlobal.TraceException(ex, "Reflector " + name, SAS.FM.Common.CommonGlobal.DebugMessageLevel.HIGH_VERBOSITY);
        }
    }

    /// <summary>Office object wrappers of the shell.</summary>
    public class AMOXL
    {
        /// <summary>A cell of a worksheet, as the shell hands it on.</summary>
        public class Range
        {
        }
    }
}
