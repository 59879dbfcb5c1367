// Part of the SQL Server stand-in (see Program.cs): one database loaded from a data file, held as
// the rows of the catalog views that a client reads, and the CREATE texts that sp_helptext returns.
using System.Text.Json;

using Row = System.Collections.Generic.Dictionary<string, object>;

class Catalog
{
    public string Name;
    public Dictionary<string, List<Row>> Views = new Dictionary<string, List<Row>>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, long> schemaIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase) { ["dbo"] = 1, ["sys"] = 4 };
    readonly Dictionary<string, long> typeIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    readonly List<(string Schema, string Name, string Text)> texts = new List<(string, string, string)>();
    long nextId = 100;

    public Catalog(string path)
    {
        foreach (var view in new[] { "schemas", "tables", "all_columns", "columns", "computed_columns", "types", "identity_columns",
                                     "objects", "default_constraints", "xml_schema_collections", "indexes", "index_columns",
                                     "procedures", "views", "triggers" })
            Views["sys." + view] = new List<Row>();
        var root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        Name = root.GetProperty("name").GetString();
        foreach (var t in root.GetProperty("tables").EnumerateArray())
            AddTable(t);
        foreach (var (kind, view) in new[] { ("P", "procedures"), ("V", "views"), ("TR", "triggers") })
            foreach (var o in root.GetProperty(view).EnumerateArray())
            {
                string schema = o.GetProperty("schema").GetString(), name = o.GetProperty("name").GetString();
                var row = AddObject(view, schema, name);
                if (kind == "TR")
                    row.Remove("schema_id"); // sys.triggers has no schema_id
                texts.Add((schema, name, o.GetProperty("text").GetString()));
            }
        foreach (var s in schemaIds)
            Views["sys.schemas"].Add(new Row(StringComparer.OrdinalIgnoreCase) { ["schema_id"] = s.Value, ["name"] = s.Key });
    }

    public string SchemaName(long id) => schemaIds.FirstOrDefault(s => s.Value == id).Key;

    long SchemaId(string name)
    {
        if (!schemaIds.TryGetValue(name, out long id))
            schemaIds[name] = id = schemaIds.Count + 3;
        return id;
    }

    Row AddObject(string view, string schema, string name)
    {
        var row = new Row(StringComparer.OrdinalIgnoreCase)
        {
            ["object_id"] = nextId++, ["name"] = name, ["schema_id"] = SchemaId(schema), ["is_ms_shipped"] = false
        };
        // Rows here carry no type or type_desc column, though SQL Server's sys.objects has both
        // for every object.
        Views["sys.objects"].Add(new Row(row, StringComparer.OrdinalIgnoreCase));
        Views["sys." + view].Add(row);
        return row;
    }

    void AddTable(JsonElement t)
    {
        string schema = t.GetProperty("schema").GetString();
        var table = AddObject("tables", schema, t.GetProperty("name").GetString());
        var columnIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in t.GetProperty("columns").EnumerateArray())
        {
            long columnId = columnIds.Count + 1;
            columnIds[c.GetProperty("name").GetString()] = columnId;
            string type = c.GetProperty("type").GetString();
            if (!typeIds.TryGetValue(type, out long typeId))
            {
                // Type ids count up from 1 in order of first use, unlike SQL Server, where each
                // system type has a fixed id, such as 56 for int.
                typeIds[type] = typeId = typeIds.Count + 1;
                Views["sys.types"].Add(new Row(StringComparer.OrdinalIgnoreCase)
                {
                    ["name"] = type, ["user_type_id"] = typeId, ["system_type_id"] = typeId, ["schema_id"] = 4L
                });
            }
            long defaultId = 0;
            if (c.TryGetProperty("default", out var d))
            {
                var constraint = AddObject("default_constraints", schema, d.GetProperty("name").GetString());
                constraint["definition"] = d.GetProperty("definition").GetString();
                defaultId = (long)constraint["object_id"];
            }
            bool identity = c.TryGetProperty("identity", out var id);
            var column = new Row(StringComparer.OrdinalIgnoreCase)
            {
                ["object_id"] = table["object_id"], ["column_id"] = columnId, ["name"] = c.GetProperty("name").GetString(),
                ["system_type_id"] = typeId, ["user_type_id"] = typeId,
                ["max_length"] = c.TryGetProperty("max_length", out var length) ? length.GetInt64() : null,
                ["collation_name"] = c.TryGetProperty("collation", out var collation) ? collation.GetString() : null,
                ["is_nullable"] = c.GetProperty("nullable").GetBoolean(), ["is_identity"] = identity,
                ["default_object_id"] = defaultId, ["rule_object_id"] = 0L, ["xml_collection_id"] = 0L
            };
            Views["sys.all_columns"].Add(column);
            Views["sys.columns"].Add(column);
            if (identity)
                Views["sys.identity_columns"].Add(new Row(column, StringComparer.OrdinalIgnoreCase)
                {
                    ["seed_value"] = id.GetProperty("seed").GetInt64(), ["increment_value"] = id.GetProperty("increment").GetInt64()
                });
        }
        long indexId = 0;
        foreach (var ix in t.GetProperty("indexes").EnumerateArray())
        {
            bool clustered = ix.GetProperty("clustered").GetBoolean();
            // A table with no clustered index gets no heap row with index_id 0 here, which SQL
            // Server's sys.indexes holds for a heap.
            indexId = clustered ? 1 : Math.Max(indexId, 1) + 1;
            Views["sys.indexes"].Add(new Row(StringComparer.OrdinalIgnoreCase)
            {
                ["object_id"] = table["object_id"], ["index_id"] = indexId, ["name"] = ix.GetProperty("name").GetString(),
                ["type_desc"] = clustered ? "CLUSTERED" : "NONCLUSTERED", ["is_primary_key"] = ix.GetProperty("primary_key").GetBoolean(),
                ["is_unique_constraint"] = ix.TryGetProperty("unique_constraint", out var unique) && unique.GetBoolean(), ["ignore_dup_key"] = false, ["is_padded"] = false
            });
            long ordinal = 0;
            foreach (var key in ix.GetProperty("columns").EnumerateArray())
            {
                var parts = key.GetString().Split(' ');
                Views["sys.index_columns"].Add(new Row(StringComparer.OrdinalIgnoreCase)
                {
                    ["object_id"] = table["object_id"], ["index_id"] = indexId, ["column_id"] = columnIds[parts[0]],
                    ["key_ordinal"] = ++ordinal, ["is_descending_key"] = parts.Length > 1 && parts[1].Equals("DESC", StringComparison.OrdinalIgnoreCase)
                });
            }
        }
    }

    /// <summary>sp_helptext: the object's CREATE text as one row per line, each keeping its line ending.
    /// A bare name is looked up in dbo, every login's default schema here, as SQL Server does.</summary>
    public List<object[]> HelpText(string objectName)
    {
        // Brackets are not stripped, so '[dbo].[GetCustomer]' finds nothing here, although SQL
        // Server's sp_helptext accepts it.
        int dot = objectName.IndexOf('.');
        string schema = dot < 0 ? "dbo" : objectName.Substring(0, dot), name = objectName.Substring(dot + 1);
        var text = texts.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                                             && o.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase)).Text;
        if (text == null)
            throw new SqlError(15009, $"The object '{objectName}' does not exist in database '{Name}' or is invalid for this operation.");
        var rows = new List<object[]>();
        // Lines are split only at line feeds; SQL Server's sp_helptext also breaks a line longer
        // than 255 characters into several rows.
        for (int start = 0; start < text.Length;)
        {
            int end = text.IndexOf('\n', start);
            end = end < 0 ? text.Length : end + 1;
            rows.Add(new object[] { text.Substring(start, end - start) });
            start = end;
        }
        return rows;
    }
}
