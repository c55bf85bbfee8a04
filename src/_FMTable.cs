using static PririTor.FMAddIn;
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices.CustomMarshalers;

namespace PririTor
{
    /// <summary>
    /// Represents a form's data area
    /// </summary>
    public interface _FMTable
	{
        /// <summary>
        /// Name of the Form's data area
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Code of the Form's data area
        /// </summary>
        string Code { get; }

        /// <summary>
        /// Model of the Form's data area
        /// </summary>
        string Model { get; set; }

        /// <summary>
        /// Scale Factor of the Form's data area
        /// </summary>
        double ScaleValue { get; set; }

        /// <summary>
        /// Table Index
        /// </summary>
        int Index { get; }

        /// <summary>
        /// Filter Invalid Cells Property
        /// </summary>
        bool FilterInvalid { get; set; }

        /// <summary>
        /// Filter Zero Cells Property
        /// </summary>
        bool FilterZeros { get; set; }

        /// <summary>
        /// Refresh Table on Other Table Update Property
        /// </summary>
        [Obsolete]
        bool RefreshOnOtherTableUpdate { get; set; }

        /// <summary>
        /// Freeze Cells Property
        /// </summary>
        bool FreezeCells { get; set; }

        /// <summary>
        /// Debit Display Mode Property
        /// </summary>
        fmCreditsDebitsDisplay Debit { get; set; }

        /// <summary>
        /// Credit Display Mode Property
        /// </summary>
        fmCreditsDebitsDisplay Credit { get; set; }

        /// <summary>
        /// Debits and Credits Displayed on Label Property
        /// </summary> 
        bool DisplayDebitCreditOnLabel { get; set; }

        /// <summary>
        /// Collection of Hierarchies used in the Form. These hierarchies are typically positioned on the rows or columns of the form. 
        /// The hierarchies within the collection are ordered from the outer most hierarchy towards the centre 
        /// hierarchy(s) on the row/column axes of the form, then the outer hierarchy towards the centre, etc..
        /// </summary>
        FMHierarchiesCollection Hierarchies { get; }

        /// <summary>
        /// Returns FMHierarchy object for the Form which contains the current cell with focus.
        /// This is the Hierarchy which provides the Member for writing to cells in the current
        /// table.
        /// </summary>                    
        FMHierarchy TargetHierarchy();

        /// <summary>
        /// Refreshes the form.
        /// </summary>                    
        void Refresh(bool requery);

        /// <summary>
        /// Collection of crossings within the Form that are potentially writable based on the Hierarchy selections. 
        /// This collection may expand as other hierarchies get more selected members or descendants.
        /// </summary>
        FMCrossingsCollection Crossings { get; }

        /// <summary>
        /// Allows addition of Member to a Crossing
        /// </summary>
        /// <param name="row">Row</param>
        /// <param name="column">Column</param>
        /// <returns>FMCrossing object</returns>        
        FMCrossing Crossing(int row, int column);

        /// <summary>
        /// Returns a value indicating if the cell is writeable based on the Hierarchy selections.
        /// </summary>
        /// <param name="row">Row</param>
        /// <param name="column">Column</param>
        /// <returns>if locked and/or read-only then returns false, otherwise true</returns>                  
        bool Writeable(int row, int column);

        /// <summary>
        /// Changes the current pivot configuration
        /// </summary>
        /// <param name="item">Member instance or member code or descriptive name.</param>
        /// <param name="role">Role type</param>
        /// <param name="index">Index of the hierarchy to host the pivot</param> 
        /// <returns>True if view changed successfully</returns>               
        bool Pivot(object item, fmRole role, int index);

        /// <summary>
        /// Returns a value indicating if the Form is read-only
        /// </summary>
        bool ReadOnly { get; }

        /// <summary>
        /// Fetch position of a region (area or type)
        /// </summary>
        /// <param name="area">fmAreas</param>
        /// <param name="type">fmTypes</param>
        /// <returns>Position</returns>        
        int Position(fmArea area, fmType type);

        /// <summary>
        /// Write a value to a cell at the specified row and column
        /// </summary>
        /// <param name="row">Writeback Row</param>
        /// <param name="column">Writeback Column</param>
        /// <param name="value">Writeback Value</param>
        /// <returns>fmWriteBackReturn - Represents the result of a writeback.</returns>        
        fmWriteBackReturn Write(int row, int column, double value);

        /// <summary>
        /// Collection of Hierarchies used in the Form. These hierarchies are typically positioned on the rows or columns of the form. 
        /// The hierarchies within the collection are ordered from the outer most server hierarchy towards the centre 
        /// server hierarchy(s) on the row/column axes of the form, then the outer hierarchy towards the centre, etc..
        /// </summary>
        FMHierarchiesCollection ServerHierarchies { get; }

        /// <summary>
        /// Allows multiple writbacks to the data area in a batch, rather than applying
        /// immediately
        /// </summary>
        void TransactionBegin();

        /// <summary>
        /// Applies the changes that are pending in a Batch Write to the database. 
        /// </summary>
        void BatchWrite();

        /// <summary>
        /// Allows expansion of a default member in the form
        /// </summary>
        /// <param name="member">Member to expand.</param>                
        void Expand(FMMember member);

        /// <summary>
        /// Expands all the members within a default member
        /// </summary>
        /// <param name="member">Member to expand.</param>                
        void ExpandAll(FMMember member);

        /// <summary>
        /// Allows collapsing of a default member in the form
        /// </summary>
        /// <param name="member">Member to collapse.</param>                
        void Collapse(FMMember member);

        /// <summary>
        /// Returns a value indicating if the cell belongs to the form data area
        /// </summary>
        /// <param name="sheetName">Sheet name</param>
        /// <param name="row">Row</param>
        /// <param name="column">Column</param>
        /// <returns>True if the cell is in a writeable form data area</returns> 
        bool isDataArea(string sheetName, int row, int column);

        /// <summary>
        /// Filters a Form on a selected member of a hierarchy
        /// </summary>
        /// <param name="row">Row</param>
        /// <param name="column">Column</param>
        void FilterMembers(int row, int column);

        /// <summary>
        /// Filters the Form on a selected member crossings
        /// </summary>
        /// <param name="mems">Form return values which have members in crossings that has this member are filtered out from display</param>
        void FilterMemberCombinations(FMMembersCollection mems);

        /// <summary>
        /// Unfilters the Form on member crossings. This will exclude filtering on member crossings that were filtered previously
        /// </summary> 
        /// <param name="mems">Form return values which have members in crossings that has this member are displayed</param>
        void UnFilterMemberCombinations(FMMembersCollection mems);
        
        /// <summary>       
        /// Unfilters the Form on all member crossings. This will exclude filtering all member crossings made previously
        /// </summary>
        void RemoveAllMemberCombinationFilters();

        /// <summary>
        /// Filter Invalid Cells On Row Property
        /// </summary>
        bool FilterInvalidOnRows { get; set; }

        /// <summary>
        /// Filter Invalid Cells On Column Property
        /// </summary>
        bool FilterInvalidOnColumns { get; set; }

        /// <summary>
        /// Filter Zero Cells On Row Property
        /// </summary>
        bool FilterZerosOnRows { get; set; }

        /// <summary>
        /// Filter Zero Cells On Column Property
        /// </summary>
        bool FilterZerosOnColumns { get; set; }

        /// <summary>
        /// Reallocates the cell at the specified row and column
        /// </summary>
        /// <param name="row">Reallocation Row</param>
        /// <param name="column">Reallocation Column</param>        
        /// <returns>fmWriteBackReturn - Represents the result of a reallocation.</returns>        
        fmWriteBackReturn Reallocate(int row, int column);

        /// <summary>
        /// Adds specified cells from the Form to the transaction hold list
        /// </summary>
        /// <param name="crossings">Crossings to be added to transaction</param>
        void AddHold(FMCrossingsCollection crossings);

        /// <summary>
        /// Returns a new crossings collection of the data area with this table
        /// </summary>
        FMCrossingsCollection GetNewCrossingsCollection();
        
        /// <summary>
        /// Reallocates all cells in the from
        /// </summary>
        fmWriteBackReturn ReallocateTable();
    }


    /// <summary>
    /// Collection of FMTable data areas. Members take object items, so a caller may pass either a
    /// table or an index, matching the indexer below.
    /// </summary>
    public interface _FMTablesCollections
	{
        /// <summary>
        /// Adds a single item to the end of the collection.
        /// </summary>
        void Add(object item);
        /// <summary>
        /// Adds every item carried by the argument, as opposed to Add, which appends the argument
        /// as one item.
        /// </summary>
        void AddAll(object item);
        /// <summary>
        /// Removes every item, leaving Count at zero.
        /// </summary>
        void Clear();
        int Count { get; }
        /// <summary>
        /// Returns true if the item is already held in the collection.
        /// </summary>
        bool Contains(object item);

        //
        // Summary:
        //     Returns a System.Collections.IEnumerator used to iterate through the collection.
        //
        // Returns:
        //     An System.Collections.IEnumerator object for the current collection.
        IEnumerator GetEnumerator();
        /// <summary>
        /// Returns the zero-based position of the item, for use with Insert and RemoveAt.
        /// </summary>
        int IndexOf(object item);
        /// <summary>
        /// The index is zero-based, like the indexer; existing items from that position onward move
        /// back one place.
        /// </summary>
        void Insert(int index, object item);
        /// <summary>
        /// Inserts every item carried by the argument starting at the zero-based index, the
        /// multi-item form of Insert.
        /// </summary>
        void InsertAll(int index, object item);

        //
        // Summary:
        //     The indexer can take an object that represents an item in the collection or it
        //     can take a zero-based index.
        //
        // Returns:
        //     The requested item.
        FMTable this[object item] { get; }
        /// <summary>
        /// Removes the given item; to remove by position, use RemoveAt.
        /// </summary>
        void Remove(object item);
        /// <summary>
        /// The index is zero-based; items after it move forward one place, so removing while
        /// counting upward skips the next item.
        /// </summary>
        void RemoveAt(int index);
        /// <summary>
        /// Redeclared so COM and script callers can reach the text form of the collection through
        /// this interface.
        /// </summary>
        string ToString();
    }
}
