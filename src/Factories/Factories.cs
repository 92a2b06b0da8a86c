/*
 * Declares the two factory contracts: one yields a database's tables, and the other builds a
 * TableNode from a table name and database wid.
 */
using System;
using System.Collections.Generic;
using AutoSync.Entities;
namespace AutoSync.Factories
{
    public interface IDbTablesFactory
    {
        IEnumerable<Table> CreateDbTables();
    }

    public interface ITableNodeFactory
    {
        TableNode CreateTableNode(String tableName, Int32 dbWid);
    }
}
