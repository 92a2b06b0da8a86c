using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using AutoSync.Entities;
using BrightIdeasSoftware;

namespace AutoSync.Views
{
    /// <summary>
    /// Base of the sync screens: a tree list of database rows with their table rows under them.
    /// The subclass adds the columns and supplies the row objects through ViewObject; Start shows
    /// them.
    /// </summary>
    public abstract class DatabaseSyncControl : UserControl
    {
        protected TreeListView DatabaseSyncListView;

        public IEnumerable<Database> Databases { get; private set; }

        /// <summary>
        /// The local database; the databases of the list are its peers.
        /// </summary>
        public Database CurrentDatabase { get; private set; }

        /// <summary>
        /// The top-level rows of the list.
        /// </summary>
        protected abstract IList ViewObject { get; set; }

        protected DatabaseSyncControl(IEnumerable<Database> databases, Database currentDatabase)
        {
            this.Databases = databases;
            this.CurrentDatabase = currentDatabase;

            this.DatabaseSyncListView = new TreeListView();
            this.DatabaseSyncListView.Name = "DatabaseSyncListView";
            this.DatabaseSyncListView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.Controls.Add(this.DatabaseSyncListView);
        }

        /// <summary>
        /// Fills the list: each DatabaseView row with its TableView rows, whose cells are repainted
        /// whenever a status changes.
        /// </summary>
        public virtual void Start()
        {
            this.DatabaseSyncListView.CanExpandGetter = x => x is DatabaseView;
            this.DatabaseSyncListView.ChildrenGetter = x => (DatabaseView)x;
            this.DatabaseSyncListView.UseNotifyPropertyChanged = true;
            this.DatabaseSyncListView.SetObjects(this.ViewObject);
        }

        /// <summary>
        /// The ticked tables of each database, for a manual re-sync.
        /// </summary>
        public abstract Dictionary<Database, IList<Table>> GetTablesToManualReSync();

        /// <summary>
        /// The tables with the given name, in every database.
        /// </summary>
        public abstract Dictionary<Database, IList<Table>> GetSpecificTableToReSync(string tableName);
    }
}
