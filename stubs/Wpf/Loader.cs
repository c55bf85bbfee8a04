// Stand-in for WPF (PresentationFramework, PresentationCore, WindowsFormsIntegration) under Mono, where WPF can't be
// had: hands this assembly to the runtime when one of those three can't be found, so the add-in's WPF types and
// members bind to the stand-in types of the same names.
using System;
using System.Reflection;

namespace PririTor.WpfStandIn
{
    public static class Loader
    {
        private static bool _registered;

        /// <summary>
        /// Call before the runtime compiles any method of the add-in that uses a WPF type: first thing in Main (or in
        /// a test class's static constructor), from a method that itself names no add-in type.
        /// </summary>
        public static void Register()
        {
            if (_registered)
                return;
            _registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                switch (new AssemblyName(args.Name).Name)
                {
                    case "PresentationFramework":
                    case "PresentationCore":
                    case "WindowsFormsIntegration":
                        return typeof(Loader).Assembly;
                    default:
                        return null;
                }
            };
        }
    }
}
