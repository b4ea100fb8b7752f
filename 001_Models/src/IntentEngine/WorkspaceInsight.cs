/*
 * Declares an empty type with no members or data.
 */
namespace Models.IntentEngine
{
    public class WorkspaceInsight
    {
    }
}
