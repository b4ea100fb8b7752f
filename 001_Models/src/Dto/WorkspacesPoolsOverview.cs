using Amazon.WorkSpaces.Model;
using System.Collections.Generic;

namespace Models.Dto
{
	/// <summary>
	/// Both lists are nullable with no initialiser, so readers must handle null.
	/// </summary>
	public class WorkspacesPoolsOverview
	{
		public List<WorkspacePoolDto>? WorkspacesPools { get; set; }
		public List<WorkspacesPoolSession>? WorkspacePoolSessions { get; set; }
	}
}
