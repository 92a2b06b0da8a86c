using System.Windows.Forms;

namespace AutoSync.Views
{
    /// <summary>
    /// The main window's status strip: application name and version, branch and terminal number.
    /// The labels stay empty until Start, because Messages reads the branch name from the
    /// database when first touched.
    /// </summary>
    public partial class CustomStatusStrip : StatusStrip
    {
        public CustomStatusStrip()
        {
            InitializeComponent();
        }

        public void Start()
        {
            this.applicationLabel.Text = Messages.ApplicationNameAndVersion;
            this.branchLabel.Text = Messages.BranchName;
            this.terminalLabel.Text = Messages.TerminalNumber + ": " + UserSettings.Instance.TerminalNumber;
        }
    }
}
