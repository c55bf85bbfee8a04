/*
 * Contract for a cube: its identity and description, server and local hierarchies, crossings and a
 * currency hierarchy, single and batched writes that return write-back status codes, and running
 * or clearing its query.
 */
using System;

namespace PririTor
{
    using Com.Sas.Ses.OfficeIntegration.Model;

    public interface _FMCube
    {
        string Code { get; }
        string Name { get; }
        string Description { get; }
        int Index { get; }
        FMHierarchiesCollection Hierarchies { get; }
        FMHierarchiesCollection ServerHierarchies { get; }
        FMCrossingsCollection Crossings { get; }
        FMCrossing Crossing(object item);
        FMAddIn.fmWriteBackReturn Write(FMCrossing crossing, double newValue);
        /// <summary>
        /// BatchWrite returns one status while BatchWriteNew returns an array of them; both take a
        /// reQuery flag.
        /// </summary>
        FMAddIn.fmWriteBackReturn BatchWrite(bool reQuery);
        void ExecuteQuery();
        void ClearQuery();
        FMHierarchy CurrencyHierarchy { get; }
        int Id { get; }
        bool isWriteable();
        FMAddIn.fmWriteBackReturn[] BatchWriteNew(bool reQuery);
        FMHierarchiesCollection GetNewHierarchiesCollection();
        FMCrossingsCollection GetNewCrossingsCollection();
    }
}
