// Test helper: plays Excel's part through the start (stubs/Start) and reads the stand-in's cells.
using System;
using System.Runtime.CompilerServices;
using Microsoft.Office.Interop.Excel;
using PririTor.Start;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace PririTor.Tests
{
    internal static class WpfFallback
    {
        // WPF can't be had under Mono: its stand-in answers before any test names a WPF type.
        [ModuleInitializer]
        internal static void Init() { PririTor.WpfStandIn.Loader.Register(); }
    }

    /// <summary>Excel with the add-in loaded, driven by the start's commands.</summary>
    public sealed class Session : IDisposable
    {
        public Session()
        {
            Program.Start();
            Do("api MessageBoxEnabled = false");
        }

        public ApplicationClass Excel { get { return Program.Excel; } }

        public Worksheet Sheet { get { return (Worksheet)Excel.ActiveSheet; } }

        public void Do(params string[] lines)
        {
            foreach (string line in lines)
                Program.run(line);
        }

        /// <summary>Logs on as the planner and creates a table of accounts by year for the US at B2.</summary>
        public void LogOnWithTable(string columns = "TIME")
        {
            Do("api Login 127.0.0.1:8561 planner plan2026",
               "dialog DemoWizard selectModel(PLAN); putOnRows(ACCOUNT); putOnColumns(" + columns + "); putOnSlicers(ORGANIZATION); putOnSlicers(CURRENCY); putOnSlicers(MEASURE); setMembers(ORGANIZATION,US)",
               "select B2",
               "ribbon FMSMenuItemCreateTable");
        }

        public object Cell(string address) { return Sheet.get_Range(address).Value2; }

        public void Dispose() { Program.Stop(); }
    }
}
