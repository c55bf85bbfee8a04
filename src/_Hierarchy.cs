using static PririTor.FMAddIn;
using System.Runtime.InteropServices.CustomMarshalers;

namespace PririTor
{
    /// <summary>
    /// Represents a form's hierarchy. This is typically encapsulated within a collection of hierarchies which describes the rows or columns of a form.
    /// </summary>
    public interface _Hierarchy
	{
        /// <summary>
        /// Hierarchy Code
        /// </summary>
        string Code { get; }
        
        /// <summary>
        /// Form-Local Code of Hierarchy
        /// </summary>
        string HierarchyCode { get; }

        /// <summary>
        /// Hierarchy Name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Hierarchy Description
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Hierarchy Role
        /// </summary>
        fmRole Role { get; set; }

        /// <summary>
        /// Hierarchy Index in Collection
        /// </summary>
        int HierarchyIndex { get; }

        /// <summary>
        /// Hierarchy Position
        /// </summary>
        int Position { get; set; }

        /// <summary>
        /// Hierarchy Display Mode
        /// </summary>
        FMAddIn.fmDisplayMode DisplayMode { get; set; }

        /// <summary>
        /// Filter Invalid Cells Status
        /// </summary>
        bool VCFilter { get; set; }

        /// <summary>
        /// Collection of Members for the Hierarchy
        /// </summary>
        FMMembersCollection Members { get; }

        /// <summary>
        /// Gets the collection of displayed members for the hierarchy.
        /// </summary>
        FMMembersCollection DisplayedMembers { get; }

        /// <summary>
        /// Returns the member that is targeted when writing occurs in a form
        /// </summary>
        FMMember TargetMember { get; }

        /// <summary>
        /// Return a member collection that contains all members under a default member.
        /// </summary>
        /// <param name="item">Member instance or member code or descriptive name.</param>
        /// <param name="recurse">If true, all descendants of the default member are included in the returned member collection</param>
        /// <param name="reverse">If true, returns all the ancestors of the selected member</param>        
        FMMembersCollection GetMembers(object item, bool recurse, bool reverse);

        /// <summary>
        /// Allows changing the current member item after being selected earlier
        /// Parameters
        /// </summary>
        /// <param name="item">Member code, name or index</param>
        /// <returns>True if member selected successfully</returns>
        bool ChangeSlicer(object item);

        /// <summary>
        /// Selects a new slicer member for the hierarchy.
        /// </summary>
        /// <param name="displayMode">Display Mode</param>        
        FMMember SelectSlicerMember(fmDisplayMode displayMode);

        /// <summary>
        /// Dimension Type Code
        /// </summary>
        string DimensionTypeCode { get; }

        /// <summary>
        /// Dimension Type Name
        /// </summary>
        string DimensionTypeName { get; }

        /// <summary>
        ///  Dimension Type Description
        /// </summary>
        string DimensionTypeDescription { get; }

        /// <summary>
        /// Dimension Code
        /// </summary>
        string DimensionCode { get; }

        /// <summary>
        /// Dimension Name
        /// </summary>
        string DimensionName { get; }

        /// <summary>
        /// Dimension Description
        /// </summary>
        string DimensionDescription { get; }

        /// <summary>
        /// Displays the Member Selection Window for Customizing Member Query
        /// </summary>
        /// <param name="item">Member instance or member code or descriptive name.</param>
        /// <param name="exclude">Collection of excluded members</param>
        /// <param name="displayMode">Display Mode</param>
        /// <returns>The selected member</returns>
        FMMember ShowMemberSelectionDialog(object item, FMMembersCollection exclude, fmDisplayMode displayMode);

        /// <summary>
        /// Read Default Member
        /// </summary>
        FMMember ReadDefaultMember { get; }

        /// <summary>
        /// Write Default Member
        /// </summary>
        FMMember WriteDefaultMember { get; }

        /// <summary>
        /// AsOf Date
        /// </summary>
        double Asof { get; }

        /// <summary>
        /// Returns a value indicating if childparentdimension based on code name
        /// </summary>
        /// <returns>True if childparentdimension based on code name</returns>
        bool IsNonVirtualChildDimensionType();

        /// <summary>
        /// Returns a value indicating if flat based on code name
        /// </summary>
        /// <returns>True if flat based on code name</returns>
        bool IsFlatDimensionType();

        /// <summary>
        /// Member Collection of Hierarchy's Members
        /// </summary>
        FMMembersCollection LeafMembers { get; }

        /// <summary>
        /// Returns a value indicating if the hierarchy is a server hierarchy
        /// </summary>
        /// <returns>True if is server</returns>
        bool IsServer();

        /// <summary>
        /// Hierarchy Id
        /// </summary>
        int Id { get; }

        /// <summary>
        /// Dimension Type Id
        /// </summary>
        int DimensionTypeId { get; }

        /// <summary>
        /// Dimension Id
        /// </summary>
        int DimensionId { get; }

        /// <summary>
        /// Member Collection of Hierarchy's Readable Members
        /// </summary>
        FMMembersCollection ReadableMembers { get; }

        /// <summary>
        /// Member Collection of Hierarchy's Available Members
        /// </summary>
        FMMembersCollection AvailableMembers { get; }

        /// <summary>
        /// Property to display all member
        /// </summary>
        bool ShowAllMember { get; set; }

        /// <summary>
        /// Returns a new members collection based on this hierarchy
        /// </summary>
        FMMembersCollection GetNewMembersCollection();
    }
}
