using System;

namespace DordaBex.Models.Workspace
{
    /// <summary>
    /// A company the user works in, with its tax details.
    /// </summary>
    public class WorkspaceExViewModel
    {
        public WorkspaceInfo Workspace { get; set; }
        public WorkspaceTaxInfo TaxInfo { get; set; }

        /// <summary>
        /// The company list shows each company by its name.
        /// </summary>
        public override string ToString()
        {
            return Workspace?.Name;
        }
    }

    public class WorkspaceInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class WorkspaceTaxInfo
    {
        /// <summary>
        /// The note printed on the company's invoices.
        /// </summary>
        public string FactorsNote1 { get; set; }
        public string TaxMemoryId { get; set; }
    }
}
