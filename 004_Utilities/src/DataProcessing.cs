/*
 * Copies a list into a DataTable named after T, with one column per public instance property and
 * one row per item, and stores null values as DBNull.
 */
using System.Data;
using System.Reflection;

namespace Utilities;

public static class DataProcessing
{
    public static DataTable ToDataTable<T>(List<T> items)
    {
        var tb = new DataTable(typeof(T).Name);

        PropertyInfo[] props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

        // Nullable types are unwrapped because DataColumn does not accept Nullable<T>.
        var columns = props.Select(prop =>
            new DataColumn(
                prop.Name,
                Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType
            )).ToArray();

        tb.Columns.AddRange(columns);


        foreach (var item in items)
        {
            object?[] values = new object[props.Length];

            for (int i = 0; i < props.Length; i++)
                values[i] = props[i].GetValue(item, null) ?? DBNull.Value;

            tb.Rows.Add(values);
        }
        return tb;
    }
}
