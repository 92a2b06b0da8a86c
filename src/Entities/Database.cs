/*
 * Base class for the synced database kinds, holding connection details, an id (Wid), a sync schema
 * and a list of tables. The Tables list is a private BindingList subclass that gives each added
 * table this database and its validator and clears both on removal. It works with Table.Database
 * so both sides stay linked. PropertyChanged fires when Tables is replaced, when a table is added
 * and when Status changes. Subclasses supply the mapping from a row id to a database id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using AutoSync.Helpers;

namespace AutoSync.Entities
{
    public abstract class Database : INotifyPropertyChanged
    {
        private ConnectionStatus _status;
        private BindingList<Table> _tables;

        public string SchemaName { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }
        public string IpAddress { get; set; }
        public string Port { get; set; }
        public string Name { get; set; }
        public int Wid { get; private set; }
        public bool FullBranchPrice { get; set; }
        public bool IsChecked { get; set; }
        public TableValidator TableValidator { get; private set; }
        public SyncSchema SyncSchema { get; private set; }
        public BindingList<Table> Tables
        {
            get { return _tables; }
            // The ListChanged handler moves from the old list to the new one, so only the current
            // list raises events here.
            private set
            {
                if (_tables == value)
                    return;
                if (_tables != null)
                    _tables.ListChanged -= _tables_ListChanged;
                if(value != null)
                    value.ListChanged += _tables_ListChanged;
                _tables = value;
                OnPropertyChanged(() => Tables);
            }
        }

        private void _tables_ListChanged(object sender, ListChangedEventArgs e)
        {
            // Only additions are reported; removals and other list changes raise nothing.
            if (e.ListChangedType == ListChangedType.ItemAdded)
            {
                OnPropertyChanged(() => Tables);
            }
        }

        public Database(int wid, TableValidator tableValidator, IEnumerable<Table> tables, SyncSchema syncSchema)
        {
            TableValidator = tableValidator;
            SyncSchema = syncSchema;


            Wid = wid;

            // Tables are added one at a time so each one passes through
            // TableBindingList.InsertItem and gets this database and its validator.
            Tables = new TableBindingList(this);
            foreach (var table in tables)
                Tables.Add(table);

        }

        public override string ToString()
        {
            return this.GetType().Name + " " + Wid + " - " + Name;
        }

        /// <summary>
        /// Maps a row id to the id of the database that owns it; Terminal returns 0 for ids it does
        /// not map.
        /// </summary>
        public abstract long GetDbIdFromRowId(long rowId);
        public abstract long GetDbIdFromRowId(string rowId);

        public ConnectionStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                if (_status == value)
                    return;
                _status = value;
                OnPropertyChanged(() => Status);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// BindingHelper.Name takes the property name from the lambda, and nothing is raised when
        /// there are no subscribers.
        /// </summary>
        protected void OnPropertyChanged(Expression<Func<object>> property)
        {
            var propertyName = BindingHelper.Name(property);
            if (PropertyChanged == null) return;
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private class TableBindingList : BindingList<Table>
        {
            private Database _database;

            public TableBindingList(Database database)
            {
                _database = database;
            }

            /// <summary>
            /// Because the item is inserted before item.Database is set, Table.Database finds it
            /// already in the list and does not add it twice. A table that belonged to another
            /// database is first removed from that database's list.
            /// </summary>
            protected override void InsertItem(int index, Table item)
            {
                base.InsertItem(index, item);
                item.Database = _database;
                item.Validator = _database.TableValidator;
            }

            protected override void RemoveItem(int index)
            {
                var item = base[index];
                base.RemoveItem(index);
                // A table that already moved to another database keeps it.
                if (item.Database != _database)
                    return;
                // Setting Database to null runs Table.Database, whose Remove call on this list
                // then finds nothing to remove.
                item.Database = null;
                item.Validator = null;
            }
        }
    }
}
