        /*
         * One quota: a name, a compute type, limit and free values held as text, and a workspace
         * filter stored as an expression tree rather than a plain delegate.
         */
        using System.Linq.Expressions;

namespace Models.Dto
{
    public class QuotaConfiguration
    {
        public string? QuotaName { get; set; }
        public Expression<Func<DirectoryWorkspace, bool>>? WorkspaceCondition { get; set; }
        public string? ComputeTypeName { get; set; }
        public string? QuotaLimit { get; set; }
        public string? QuotaFree { get; set; }
    }
}
