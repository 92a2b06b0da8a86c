using System.Data;
using System.Windows.Forms;
using AutoSync.Helpers;

namespace AutoSync
{
    public class Messages
    {
        public const string PosRunningConfirmation = "Warning 注意: Please run only this when there\'re no POS online. Continue? 建议无任何收银台在线时、再使用此功能。是否继续？";

        public const string TerminalNumber = "Terminal Number";

        public static readonly string ApplicationName = Application.ProductName;

        public static readonly string ApplicationNameAndVersion = ApplicationName + " " + Application.ProductVersion;

        public static readonly string BranchName = Messages.InitializeBranchName();

        private static string InitializeBranchName()
        {
            DataTable branchDetailReader = new SqlQuery("SELECT `name` FROM `branch` WHERE `wid` = " + UserSettings.Instance.BranchId).ExecuteReader();

            if (branchDetailReader != null && branchDetailReader.Rows.Count > 0) {
                return branchDetailReader.Rows[0]["name"].ToString();
            }

            return "";
        }
    }
}
