/*
 * Kinds of project: free creation, or creation with AI assistance.
 */
namespace dalroren
{
    public enum ProjectType
    {
        FREE = 0,
        AI
    }
}
