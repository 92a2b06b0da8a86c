/*
 * Bindable row model for one Table, showing its display name and one status string per stage
 * (fetcher, patcher, uploader, downloader, sender, receiver). Status and name setters raise
 * PropertyChanged only when the value actually changes, while the remaining-size counters and
 * IsChecked are plain properties that notify nothing. Parent keeps a two-way link with a
 * DatabaseView by adding and removing this row from it.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using AutoSync.Entities;
using AutoSync.Helpers;

namespace AutoSync.Views
{
    public class TableView : INotifyPropertyChanged, ICheckable
    {
        /// <summary>
        /// Every status starts as an empty string, not null, so assigning "" later raises no event;
        /// table is dereferenced here, so a null table fails at construction.
        /// </summary>
        public TableView(Table table)
        {
            Table = table;

            Name = table.DisplayName;
            DownloaderStatus = "";

            FetcherStatus = "";
            PatcherStatus = "";
            UploaderStatus = "";
            SenderStatus = "";
            ReceiverStatus = "";
        }

        public Table Table { get; private set; }

        #region Bindable Properties

        DatabaseView _parent;
        /// <summary>
        /// The reference check stops re-entry when the same parent is set again. The old parent
        /// drops this row before the new one gains it, and the Contains check keeps it from being
        /// added twice; setting null only detaches.
        /// </summary>
        public DatabaseView Parent
        {
            get { return _parent; }
            set
            {
                if (ReferenceEquals(_parent, value)) return;
                var oldValue = _parent;
                _parent = value;
                if (oldValue != null)
                    oldValue.Remove(this);
                if (_parent != null && !_parent.Contains(this))
                    _parent.Add(this);
                OnPropertyChanged(() => Parent);
            }
        }

        string _name;
        public string Name
        {
            get { return _name; }
            private set
            {
                // String equality is by value, so assigning the same text raises no
                // PropertyChanged; the same rule holds for each status setter below.
                if (_name == value) return;
                _name = value;
                OnPropertyChanged(() => Name);
            }
        }

        string _fetcherStatus;
        public string FetcherStatus
        {
            get { return _fetcherStatus; }
            set
            {
                if (_fetcherStatus == value) return;
                _fetcherStatus = value;
                OnPropertyChanged(() => FetcherStatus);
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

        /// <summary>
        /// These counters raise no PropertyChanged, so a bound view does not refresh when only they
        /// change.
        /// </summary>
        public long FetcherRemainingSize { get; set; }

        public long PatcherRemainingSize { get; set; }

        public long UploaderRemainingSize { get; set; }

        public long DownloaderRemainingSize { get; set; }

        public long SenderRemainingSize { get; set; }

        public long ReceiverRemainingSize { get; set; }

        #endregion

        /// <summary>
        /// Read and written by the form's check-state delegates; changing it raises no event.
        /// </summary>
        public bool IsChecked { get; set; }

        public override string ToString()
        {
            return Table.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Callers pass a lambda such as () =&gt; Name, and the Name() helper from AutoSync.Helpers
        /// turns it into the property name sent in the event args.
        /// </summary>
        protected void OnPropertyChanged(Expression<Func<object>> property)
        {
            var name = property.Name();

           
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
