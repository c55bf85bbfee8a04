using static PririTor.FMAddIn;
using System.Runtime.InteropServices.CustomMarshalers;

namespace PririTor
{
    /// <summary>
    /// Represents the access rights of the currently logged in user to the Form.
    /// </summary>               
    public interface _FMUser
	{
        /// <summary>
        /// User ID
        /// </summary>
        string UserId { get; }

        /// <summary>
        /// User Name
        /// </summary>
        string UserName { get; }

        /// <summary>
        /// Form Id
        /// </summary>
        int FormId { get; }

        /// <summary>
        /// FormSet Id
        /// </summary>
        int FormSetId { get; }

        /// <summary>
        /// Formset Name
        /// </summary>
        string FormSetName { get; }

        /// <summary>
        /// FormTemplate Id
        /// </summary>
        int FormTemplateId { get; }

        /// <summary>
        /// Budget Mode
        /// </summary>
        fmBudgetMode BudgetMode { get; }

        /// <summary>
        /// Workflow Method
        /// </summary>
        string WorkflowMethod { get; }

        /// <summary>
        /// Lock Name
        /// </summary>
        string LockName { get; }

        /// <summary>
        /// Writeback Currency Code
        /// </summary>
        string WritebackCurrencyCode { get; }

        /// <summary>
        /// Read Only Mode
        /// </summary>
        bool ReadOnly { get; }

        /// <summary>
        /// User Context
        /// </summary>
        string UserContext { get; }
    }
}
