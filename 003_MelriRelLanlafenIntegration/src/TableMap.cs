/*
 * Holds table schema metadata: one class maps foreign key columns to columns of a single related
 * table, and the other records a field's name, type, size and key flags.
 */
using System.Collections.Generic;

namespace MelriRel.LanlafenIntegration;

public class SForeignKeyInfo
{
    public SForeignKeyInfo(string relatedTable)
    {
        RelatedTable = relatedTable;
        RelatedColumns = new Dictionary<string, string>();
    }

    public string RelatedTable { get; private set; }

    public Dictionary<string, string> RelatedColumns { get; private set; }

    /// <summary>
    /// Returns false and leaves the map unchanged when the foreign key is already mapped, so the
    /// first mapping wins. A null key throws from the dictionary.
    /// </summary>
    public bool AddRelatedColumns(string ForeignKey, string RelatedColumn)
    {
        if (RelatedColumns.TryGetValue(ForeignKey, out string? rc))
        {
            return false;
        }
        else
            RelatedColumns.Add(ForeignKey, RelatedColumn);
        return true;
    }
}

public class SFieldInfo
{
    public SFieldInfo()
    {
    }

    public string? Name { get; set; }

    public string? DataType { get; set; }

    public string? FieldSize { get; set; }

    public bool IsPrimary { get; set; }

    public bool IsForeignKey { get; set; }

    public string? RelatedTables { get; set; }
}
