using static PririTor.FMAddIn;
using System.Runtime.InteropServices.CustomMarshalers;

namespace PririTor
{
    /// <summary>
    /// Represents a dimension member.
    /// </summary>
    public interface _Member
	{
        /// <summary>
        /// Code of Member
        /// </summary>
        string Code { get; }

        /// <summary>
        /// Name of Member
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Description of Member
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Selection Rule of Member
        /// </summary>
        fmSelection SelectionRule { get; set; }
        
        /// <summary>
        /// Row Position of Member in Form
        /// </summary>
        int Row { get; }

        /// <summary>
        /// Column Position of Member in Form
        /// </summary>
        int Column { get; }

        /// <summary>
        /// Returns the parent member of a member
        /// </summary>        
        FMMember getParent();

        /// <summary>
        /// Returns a value indicating if the member is a leaf member of its hierarchy
        /// </summary>
        /// <returns>True if the member is leaf</returns>
        bool IsLeaf();

        /// <summary>
        /// Returns a value indicating if the member is a server member of its hierarchy
        /// </summary>
        /// <returns>True if member is server</returns>
        bool IsServer();

        /// <summary>
        /// Returns a value indicating if the member is a virtual member of its hierarchy
        /// </summary>
        /// <returns>True if member is virtual</returns>        
        bool IsVirtual();

        /// <summary>
        /// Returns a value indicating if the member is read enabled based on user config and hierarchy selections
        /// </summary>
        /// <returns>True if member is read enabled</returns>
        bool IsReadable();

        /// <summary>
        /// Returns a value indicating if the member is writable enabled based on user config and hierarchy selections
        /// </summary>
        /// <returns>True if member is writable</returns>
        bool IsWriteable();

        /// <summary>
        /// Level
        /// </summary>
        int Level { get; }

        /// <summary>
        /// Returns a value indicating if the member has a client based attribute filter applied
        /// </summary>
        /// <returns>True if attribute filter applied on member</returns>
        bool IsClientAttributeFilter();

        /// <summary>
        /// Returns a value indicating if the member is a client based calculated member
        /// </summary>
        /// <returns>True if client based calculated member</returns>
        bool IsClientCalculatedMember();

        /// <summary>
        /// As Of Date
        /// </summary>
        double Asof { get; }

        /// <summary>
        /// Id
        /// </summary>
        int Id { get; }

        /// <summary>
        /// Expands the member.
        /// </summary>        
        void Expand();


        /// <summary>
        /// Expands all the members within a member
        /// </summary>        
        void ExpandAll();

        /// <summary>
        /// Collapses the member.
        /// </summary>        
        void Collapse();
    }
}
