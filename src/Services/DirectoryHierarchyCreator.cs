/*
 * Builds the slash-separated remote path for a client network and destination branch, optionally
 * narrowed to a source branch and then a table: Make(5, 2, 3, "Orders") gives
 * "CN-5/To-2/Fr-3/Orders".
 */
namespace AutoSync.Services
{
    public static class DirectoryHierarchyCreator
    {
        public static string Make(int clientNetworkId, int toBranchId, int fromBranchId = -1, string tableName = "")
        {
            string directoryHierarchy = "CN-" + clientNetworkId + "/To-" + toBranchId;
            if (fromBranchId != -1)
            {
                directoryHierarchy += "/Fr-" + fromBranchId;
                // The table name is only appended when a source branch is given; Make(5, 2, -1,
                // "Orders") gives "CN-5/To-2".
                if (!tableName.Equals(""))
                {
                    directoryHierarchy += "/" + tableName;
                }
            }

            return directoryHierarchy;
        }
    }
}
