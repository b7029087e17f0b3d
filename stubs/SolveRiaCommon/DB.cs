// Stand-in for the maker's shared library: its database helpers, of which the plug-in calls none.
namespace SolveriaTools.Common
{
    public static class DB
    {
    }
}
