/*
 * Builds trees of tables linked by reference and foreign keys, where each node knows its parent
 * and its children. AddChildren detaches a node from its old parent before adding it, and Children
 * is a read-only live view of the private child list. Equality compares the table name and the
 * keys, and treats the composite key and the where arguments as sets.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AutoSync.Entities
{
    public class TableNode
    {
        public TableNode Parent { get; protected set; }
        public ReadOnlyCollection<TableNode> Children { get; private set; }

        public readonly string TableName;
        public readonly string ForeignKey;
        public readonly string ReferenceKey;
        public readonly IEnumerable<string> CompositeUniqueKey;
        public readonly IEnumerable<string> WhereArgs;
        public readonly TableNodeOptions NodeOptions;

        private List<TableNode> _children = new List<TableNode>();

        /// <summary>
        /// In this single-key form, the reference key alone becomes the composite unique key.
        /// </summary>
        public TableNode(string tableName, string referenceKey, string foreignKey = "", string[] whereArgs = null, TableNodeOptions tableNodeOption = TableNodeOptions.None)
            : this(tableName, referenceKey, new[] { referenceKey }, foreignKey, whereArgs, tableNodeOption) { }

        public TableNode(
            string tableName,
            string referenceKey,
            IEnumerable<string> compositeUniqueKey,
            string foreignKey,
            string[] whereArgs = null,
            TableNodeOptions tableNodeOption = TableNodeOptions.None)
        {
            // Children wraps the same list object, so later additions and removals show through
            // it.
            Children = new ReadOnlyCollection<TableNode>(_children);

            ForeignKey = foreignKey;
            ReferenceKey = referenceKey;
            CompositeUniqueKey = compositeUniqueKey;
            TableName = tableName;
            // Null where arguments become an empty array, so Equals can call Except on them.
            WhereArgs = whereArgs ?? new string[0];
            NodeOptions = tableNodeOption;
        }

        public virtual TableNode AddChild(TableNode child)
        {
            return AddChildren(child);
        }

        public virtual TableNode AddChildren(params TableNode[] children)
        {
            // Children already present are skipped. Contains uses the Equals method below, so an
            // equal but distinct node also counts as present. The method returns this node so
            // calls can be chained.
            foreach (var child in children.Where(x => !_children.Contains(x)))
            {
                if (child.Parent != null)
                    child.Parent.RemoveChild(child);
                _children.Add(child);
                child.Parent = this;
            }
            return this;
        }

        public bool RemoveChild(TableNode child)
        {
            var isRemoved = _children.Remove(child);
            if (isRemoved)
            {
                child.Parent = null;
            }
            return isRemoved;
        }

        public override string ToString()
        {
            return TableName;
        }

        public override bool Equals(object obj)
        {
            var other = obj as TableNode;
            // Calling Except in both directions compares the keys as sets, ignoring order and
            // duplicates, so keys a, b and b, a match.
            return TableName.Equals(other.TableName) &&
                ForeignKey.Equals(other.ForeignKey) &&
                ReferenceKey.Equals(other.ReferenceKey) &&
                !CompositeUniqueKey.Except(other.CompositeUniqueKey).Any() &&
                !other.CompositeUniqueKey.Except(CompositeUniqueKey).Any() &&
                !WhereArgs.Except(other.WhereArgs).Any() &&
                !other.WhereArgs.Except(WhereArgs).Any();
        }

        public override int GetHashCode()
        {
            return TableName.GetHashCode() * 17 +
                ForeignKey.GetHashCode() +
                ReferenceKey.GetHashCode() +
                CompositeUniqueKey.GetHashCode() +
                WhereArgs.GetHashCode();
        }
    }
}
