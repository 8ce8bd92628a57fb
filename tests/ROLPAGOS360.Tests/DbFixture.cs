using ROLPAGOS360.Data;

namespace ROLPAGOS360.Tests;

/// <summary>
/// Points the program's database at a new temporary folder (LocalApplicationData follows
/// XDG_DATA_HOME and HOME on Linux) before Db is first touched, then builds the schema.
/// </summary>
public sealed class DbFixture
{
    public DbFixture()
    {
        var home = Path.Combine(Path.GetTempPath(), "rolpagos360-tests-" + Guid.NewGuid().ToString("N"));
        var datos = Path.Combine(home, ".local", "share");
        // GetFolderPath answers "" for a folder that does not exist yet.
        Directory.CreateDirectory(datos);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", datos);

        try
        {
            Db.Initialize();
        }
        catch (FileNotFoundException ex) when (ex.FileName?.StartsWith("PresentationFramework") == true)
        {
            // Db.RefreshEmpleados names MessageBox, so on Linux Initialize builds the whole schema
            // and then fails to load WPF when it reaches RefreshEmpleados. The rubros refresh that
            // follows it is run here, as it also creates RubroCuentas.
            Db.RefreshRubros();
        }
    }
}

[CollectionDefinition("Db")]
public sealed class DbCollection : ICollectionFixture<DbFixture>
{
}
