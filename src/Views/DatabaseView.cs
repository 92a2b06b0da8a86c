/*
 * Wraps one Database for display in the sync list. The constructor builds a TableView for each of
 * the database's tables and sets this view as each one's Parent. The six stage status strings
 * belong to the database as a whole; each raises PropertyChanged only when its text actually
 * changes, which lets a bound view refresh just the changed cell. IsChecked moves downward from
 * the database to its tables and raises no notification of its own.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using AutoSync.Entities;
using AutoSync.Helpers;

namespace AutoSync.Views
{
    /// <summary>
    /// Row model for a database in the sync list: holds one TableView per table of the database,
    /// and the database totals of each stage as status strings that raise change notifications.
    /// </summary>
    public class DatabaseView : Collection<TableView>, ICheckable, INotifyPropertyChanged
    {
        public DatabaseView(Database database)
        {
            Database = database;
            foreach (var table in database.Tables)
            {
                // Nothing here adds the new TableView to this collection directly, so its
                // membership depends on what setting Parent does.
                new TableView(table) { Parent = this };
            }

            // The statuses start as empty strings rather than null, so bound cells show blank
            // text. No handler can be attached yet, so these first assignments notify no one.
            FetcherStatus = "";
            UploaderStatus = "";
            DownloaderStatus = "";
            PatcherStatus = "";
            SenderStatus = "";
            ReceiverStatus = "";
        }

        public Database Database { get; private set; }

        /// <summary>Terminals read from the terminal table have no name: they show as "Terminal 1".</summary>
        public string Name
        {
            // Only a null Name falls back to the type name plus Wid; an empty Name is shown as it
            // is.
            get { return Database.Name ?? Database.GetType().Name + " " + Database.Wid; }
        }

        bool _isChecked;
        /// <summary>
        /// Ticking or clearing a database does the same to all its tables.
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // The field is set before the tables change. There is no equality check, so
                // assigning the same value still pushes it to every table.
                _isChecked = value;
                foreach (var tableView in this)
                {
                    tableView.IsChecked = value;
                }
            }
        }

        #region Bindable Properties

        string _fetcherStatus;
        public string FetcherStatus
        {
            get { return _fetcherStatus; }
            set
            {
                // The equality guard stops repeated identical status updates from firing change
                // events and redrawing the bound list.
                if (_fetcherStatus == value) return;
                _fetcherStatus = value;
                OnPropertyChanged(() => FetcherStatus);
            }
        }

        string _uploaderStatus;
        public string UploaderStatus
        {
            get { return _uploaderStatus; }
            set
            {
                if (_uploaderStatus == value) return;
                _uploaderStatus = value;
                OnPropertyChanged(() => UploaderStatus);
            }
        }

        string _downloaderStatus;
        public string DownloaderStatus
        {
            get { return _downloaderStatus; }
            set
            {
                if (_downloaderStatus == value) return;
                _downloaderStatus = value;
                OnPropertyChanged(() => DownloaderStatus);
            }
        }

        string _patcherStatus;
        public string PatcherStatus
        {
            get { return _patcherStatus; }
            set
            {
                if (_patcherStatus == value) return;
                _patcherStatus = value;
                OnPropertyChanged(() => PatcherStatus);
            }
        }

        string _senderStatus;
        public string SenderStatus
        {
            get { return _senderStatus; }
            set
            {
                if (_senderStatus == value) return;
                _senderStatus = value;
                OnPropertyChanged(() => SenderStatus);
            }
        }

        string _receiverStatus;
        public string ReceiverStatus
        {
            get { return _receiverStatus; }
            set
            {
                if (_receiverStatus == value) return;
                _receiverStatus = value;
                OnPropertyChanged(() => ReceiverStatus);
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(Expression<Func<object>> property)
        {
            // The property name comes from the lambda expression, so renaming a property with a
            // refactoring tool also updates the name that gets raised.
            var name = property.Name();
            // The event is raised only when there are subscribers; with none, a status change just
            // updates the field.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
