using System.Diagnostics;
using System.Text.Json;
using Xunit;

/// <summary>Starts the SQL Server stand-in with demo.json at the port that stubs/kerberos.sh registers.</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Five levels up from the test's base folder: for a base such as
    /// &lt;Root&gt;/tests/SqlExport.Tests/bin/Debug/net10.0/, the steps are net10.0, Debug, bin,
    /// SqlExport.Tests and tests, which leaves Root.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
    readonly Process server;

    public StandIn()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { $"{Root}/stubs/SqlServer/bin/{Configuration}/net10.0/SqlServer.dll", $"{Root}/stubs/SqlServer/demo.json", "14330" })
            start.ArgumentList.Add(arg);
        server = Process.Start(start);
        Assert.StartsWith("Serving database Shop", server.StandardOutput.ReadLine());
    }

    public void Dispose() => server.Kill();
}

public class SqlExpCmdTests : IClassFixture<StandIn>
{
    const string Server = "/s:127.0.0.1,14330";

    /// <summary>Runs sqlexpcmd.exe under Mono in a new folder with /out:out; gives what it printed and the out folder.</summary>
    static (string Output, string Out) Run(params string[] args)
    {
        // A fresh folder for each run, so Directory.Exists on its out folder tells whether this
        // run made one.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo("mono") { WorkingDirectory = folder, RedirectStandardOutput = true };
        start.Environment["MONO_IOMAP"] = "all";
        start.ArgumentList.Add($"{StandIn.Root}/src/SqlExportCmd/bin/{StandIn.Configuration}/net48/sqlexpcmd.exe");
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        // Reading all output before WaitForExit keeps a full output pipe from blocking the child
        // while the test waits for it to exit.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (output, Path.Combine(folder, "out"));
    }

    /// <summary>
    /// Sorted relative paths, so the comparison does not depend on the order the file system lists
    /// them in.
    /// </summary>
    static string[] Files(string folder) =>
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).Order().ToArray();

    /// <summary>
    /// Single throws when no entry, or more than one, has that name, so a typo in the test data
    /// fails loudly.
    /// </summary>
    static string DemoText(string kind, string name) =>
        JsonDocument.Parse(File.ReadAllText($"{StandIn.Root}/stubs/SqlServer/demo.json")).RootElement.GetProperty(kind)
            .EnumerateArray().Single(o => o.GetProperty("name").GetString() == name).GetProperty("text").GetString();

    /// <summary>
    /// Each row leaves out /s, /d or /out, or gives /t or /u a value that is not accepted, such as
    /// a name of blanks.
    /// </summary>
    [Theory] // by the rules of Exporter.Check
    [InlineData("/d:Shop", "/u:sa", "/out:out")]
    [InlineData(Server, "/u:sa", "/out:out")]
    [InlineData(Server, "/d:Shop", "/u:sa")]
    [InlineData(Server, "/d:Shop", "/t:n", "/out:out")]
    [InlineData(Server, "/d:Shop", "/u:   ", "/out:out")]
    public void UsageWhenARequiredValueIsLeftOut(params string[] args)
    {
        var (output, folder) = Run(args);
        Assert.Contains("Usage: sqlexpcmd.exe /<switch>:<value>", output);
        Assert.Contains("Default is TDCVSR (everything)", output);
        Assert.DoesNotContain("Exporting", output);
        Assert.DoesNotContain("!", output);
        // Printing usage must not create the out folder.
        Assert.False(Directory.Exists(folder));
    }

    [Theory] // no server listens at the address; the server doesn't hold the database
    [InlineData("/s:127.0.0.1,1", "/d:Shop")]
    [InlineData(Server, "/d:Nowhere")]
    public void ConnectionFailure(string server, string database)
    {
        var (output, folder) = Run(server, database, "/u:sa", "/p:x", "/out:out");
        Assert.Contains("! Couldn't connect to the database or server.", output);
        Assert.False(Directory.Exists(folder));
    }

    [Fact] // with no /x, the defaults with their constraint names; a unique constraint stays unique
    public void ExportsATable()
    {
        var (output, folder) = Run(Server, "/d:Shop", "/u:sa", "/p:x", "/out:out");
        Assert.EndsWith("  Export complete.\n", output);
        Assert.Equal("CREATE TABLE [sales].[OrderLine] (\r\n" +
            "    [OrderId] [int] NOT NULL,\r\n" +
            "    [LineNo] [int] NOT NULL,\r\n" +
            "    [ProductCode] [nchar] (10) COLLATE SQL_Latin1_General_CP1_CI_AS NOT NULL,\r\n" +
            "    [Quantity] [int] NOT NULL CONSTRAINT [DF_OrderLine_Quantity] DEFAULT ((1)),\r\n" +
            "    CONSTRAINT [PK_OrderLine] PRIMARY KEY CLUSTERED\r\n    (\r\n    [OrderId] ASC,\r\n    [LineNo] ASC\r\n    )\r\n)\r\n" +
            "\r\nCREATE NONCLUSTERED INDEX [IX_OrderLine_Product] ON [sales].[OrderLine]\r\n(\r\n    [ProductCode] ASC,\r\n    [Quantity] DESC\r\n)\r\n",
            File.ReadAllText(Path.Combine(folder, "sales.OrderLine.sql")));
        Assert.EndsWith("\r\nCREATE UNIQUE NONCLUSTERED INDEX [UQ_Customer_Code] ON [dbo].[Customer]\r\n(\r\n    [Code] ASC\r\n)\r\n",
            File.ReadAllText(Path.Combine(folder, "dbo.Customer.sql")));
    }

    [Theory]
    [InlineData("/x:T", null)]
    [InlineData("/x:TD", "    [Active] [bit] NOT NULL DEFAULT ((1))")]
    [InlineData("/x:TDC", "    [Active] [bit] NOT NULL CONSTRAINT [DF_Customer_Active] DEFAULT ((1))")]
    public void DefaultsAndTheirConstraintNames(string options, string column)
    {
        // Only dbo.Customer is read: with T alone no DEFAULT appears, D adds the default without
        // its name, and C adds the CONSTRAINT name.
        var (_, folder) = Run(Server, "/d:Shop", "/u:sa", "/p:x", options, "/out:out");
        string table = File.ReadAllText(Path.Combine(folder, "dbo.Customer.sql"));
        if (column == null)
            Assert.DoesNotContain("DEFAULT", table);
        else
            Assert.Contains(column + ",\r\n", table);
    }

    [Theory] // the procedure outside dbo comes first, and the one after it is written too
    [InlineData("procedures", "ListOrders", "sales.ListOrders.sql")]
    [InlineData("procedures", "GetCustomer", "dbo.GetCustomer.sql")]
    [InlineData("views", "ActiveCustomers", "dbo.ActiveCustomers.sql")]
    [InlineData("triggers", "trOrderLineQuantity", "trOrderLineQuantity.sql")]
    public void ExportsTheTextOfEachObject(string kind, string name, string file)
    {
        var (_, folder) = Run(Server, "/d:Shop", "/u:sa", "/p:x", "/out:out");
        // The file must equal the demo text exactly, which holds only if the rows of sp_helptext,
        // each keeping its line ending, are written one after another; the trigger's file name has
        // no schema prefix.
        Assert.Equal(DemoText(kind, name), File.ReadAllText(Path.Combine(folder, file)));
    }

    [Fact] // a folder that can't be made is reported, and the run goes on to its end
    public void ReportsAFolderThatCannotBeMade()
    {
        // /dev/null is a file, so no folder can be made under it, and the run must still print its
        // last line.
        var (output, _) = Run(Server, "/d:Shop", "/u:sa", "/p:x", "/x:S", "/out:/dev/null/out");
        Assert.Contains("! ", output);
        Assert.EndsWith("  Export complete.\n", output);
    }

    [Fact]
    public void ExportsOnlyTheKindsNamed()
    {
        var (_, folder) = Run(Server, "/d:Shop", "/u:sa", "/p:x", "/x:rV", "/out:out");
        // Only the view and the trigger are expected, with the letter r given in lowercase.
        Assert.Equal(new[] { "dbo.ActiveCustomers.sql", "trOrderLineQuantity.sql" }, Files(folder));
    }

    [Fact]
    public void OneFolderPerKind()
    {
        // With /md each kind goes to its own subfolder, named as listed.
        var (_, folder) = Run(Server, "/d:Shop", "/u:sa", "/p:x", "/md", "/out:out");
        Assert.Equal(new[] { "stored procedures/dbo.GetCustomer.sql", "stored procedures/sales.ListOrders.sql", "tables/dbo.Customer.sql",
            "tables/sales.OrderLine.sql", "triggers/trOrderLineQuantity.sql", "views/dbo.ActiveCustomers.sql" }, Files(folder));
    }

    [Theory] // Windows authentication with the ticket of stubs/kerberos.sh; a password holding ';'
    [InlineData("/t")]
    [InlineData("/u:sa", "/p:pa;ss=word")]
    public void LogsIn(params string[] login)
    {
        var (output, folder) = Run(new[] { Server, "/d:Shop", "/x:TD", "/out:out" }.Concat(login).ToArray());
        Assert.EndsWith("  Export complete.\n", output);
        Assert.True(File.Exists(Path.Combine(folder, "sales.OrderLine.sql")));
    }
}
