/*
 * Converts a DataSet to and from JSON shaped as one object whose property names are table names,
 * each holding an array of row objects keyed by column name. Writing walks tables, then rows, then
 * columns, and turns MySQL date values into text. Reading makes two passes over each table's rows:
 * the first infers the column list and column types, the second fills the rows.
 */
using MySql.Data.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;

namespace AutoSync.Helpers
{
    public class DataSetConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DataSet);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            DataSet dataset = (DataSet)value;
            writer.WriteStartObject();

            foreach(DataTable t in dataset.Tables)
            {
                writer.WritePropertyName(t.TableName);
                writer.WriteStartArray();
                
                foreach(DataRow row in t.Rows)
                {
                    writer.WriteStartObject();
                    foreach(DataColumn c in t.Columns)
                    {
                        object cellValue;
                        // The DBNull test comes first because casting DBNull to MySqlDateTime
                        // would throw, so null dates go to the else branch unchanged.
                        if(c.DataType == typeof(MySqlDateTime) && row[c.ColumnName] != DBNull.Value)
                        {
                            MySqlDateTime mysqlDateTime = (MySqlDateTime)row[c.ColumnName];
                            // Dates that cannot map to a DateTime, such as zero dates, become the
                            // all-zero literal and valid ones become formatted text, so the JSON
                            // always holds strings for these columns.
                            cellValue = !mysqlDateTime.IsValidDateTime ? "0000-00-00 00:00:00" : mysqlDateTime.GetDateTime().ToString("yyy-MM-dd HH:mm:ss");
                        }
                        else
                        {
                            cellValue = row[c.ColumnName];
                        }

                        writer.WritePropertyName(c.ColumnName);
                        writer.WriteValue(cellValue);
                    }

                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType,
                                        object existingValue, JsonSerializer serializer)
        {
            // Enumerating the loaded object yields its properties, and each property's Path (its
            // name) becomes the table name.
            JToken token = JToken.Load(reader);
            
            DataSet dataset = new DataSet();
            Dictionary<string, Type> columnsTypes = new Dictionary<string, Type>();

            foreach(JToken jt in token)
            {
                dataset.Tables.Add(jt.Path);

                int currentTableIndex = dataset.Tables.Count - 1;
                // jt is a property, so this loop sees its single value, the row array, and the
                // type map below is reset once per table.
                foreach(JToken jt2 in jt) //Rows
                {
                    columnsTypes.Clear();

                    bool firstRow = true;
                    List<string> columnOrder = new List<string>();

                    foreach(JToken jt3 in jt2) // The columns 
                    {
                        foreach(JToken jt4 in jt3)
                        {
                            string key = jt4.ToObject<JProperty>().Name;
                            // The first non-null value for a key fixes the column type: if the
                            // rows give id as null and then 5, id becomes Int64, because Json.NET
                            // reads integers as long.
                            object value = jt3[key].ToObject<JValue>().Value;
                            if(value != null && !columnsTypes.ContainsKey(key))
                            { columnsTypes.Add(key, value.GetType()); }

                            // Column order comes from the first row only.
                            if(firstRow)
                            { columnOrder.Add(key); }
                        }

                        firstRow = false;
                    }

                    foreach(string column in columnOrder)
                    {
                        // A column that is null in every row has no recorded type, so it is added
                        // as object.
                        if(!columnsTypes.ContainsKey(column))
                        { dataset.Tables[currentTableIndex].Columns.Add(column, typeof(object)); }
                        else
                        { dataset.Tables[currentTableIndex].Columns.Add(column, columnsTypes[column]); }
                    }

                    foreach(JToken jt3 in jt2)
                    {
                        DataRow row = dataset.Tables[currentTableIndex].NewRow();
                        foreach(JToken jt4 in jt3)
                        {
                            string key = jt4.ToObject<JProperty>().Name;
                            object value = jt3[key].ToObject<JValue>().Value;
                            // JSON nulls are stored as DBNull because DataRow uses DBNull for
                            // missing values.
                            row[key] = value == null ? DBNull.Value : value;
                        }

                        dataset.Tables[currentTableIndex].Rows.Add(row);
                    }
                }
            }

            return dataset;
        }
    }
}
