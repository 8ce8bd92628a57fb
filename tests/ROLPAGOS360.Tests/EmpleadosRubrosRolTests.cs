/*
 * Integration tests against the temporary database built by DbFixture. They cover per-company
 * accounts of rubros, deletion of rubros, the one-row upsert of rol details, company scoping,
 * schema rebuild, removal of an old index, loan keys by type, and company scoping of employees.
 * Each test starts and ends on company 1 through the constructor and Dispose, and tests that need
 * a second company share one that is inserted lazily. Cédulas carry a per-run prefix, so rows from
 * earlier runs or from other classes never match Filas.
 */
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;

namespace ROLPAGOS360.Tests;

/// <summary>
/// xUnit gives every class in the "Db" collection the same DbFixture and does not run them in
/// parallel with one another.
/// </summary>
[Collection("Db")]
public class EmpleadosRubrosRolTests : IDisposable
{
    // Cédulas of this class only, apart from those of the other test classes.
    private static readonly string Run = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The second company is inserted once per run, on first use, and only if a test needs it.
    /// </summary>
    private static readonly Lazy<int> OtraEmpresa = new(() => Db.InsertEmpresa("TERCERA ERR S.A."));

    public EmpleadosRubrosRolTests() => Db.SetEmpresaActual(1);

    // Other tests assume company 1, even after a failed assertion here.
    public void Dispose() => Db.SetEmpresaActual(1);

    /// <summary>
    /// Ced("01") gives "C", then the eight run characters, then "01".
    /// </summary>
    private static string Ced(string n) => "C" + Run + n;

    /// <summary>
    /// Lets a test accept the WPF load failure on Linux while still failing on any other missing
    /// file.
    /// </summary>
    private static bool EsFaltaDeWpf(FileNotFoundException ex) =>
        ex.FileName?.StartsWith("PresentationFramework") == true;

    /// <summary>
    /// GetRolDetalles filters only by period, so the cédula filter is applied here.
    /// </summary>
    private static List<RolDetalleModel> Filas(string cedula, string periodo) =>
        Db.GetRolDetalles(periodo).Where(d => d.Cedula == cedula).ToList();

    // ===== Rubros =====

    [Fact]
    public void InsertRubroYGetRubrosGuardanLaCuentaPorEmpresa()
    {
        int id = Db.InsertRubro(new RubroModel { Nombre = "BONO ERR CUENTA", CuentaContable = "5.1.01", NombreCuenta = "BONOS E1" });

        Db.SetEmpresaActual(OtraEmpresa.Value);
        // The same rubro under another company starts with no account, which shows the account is
        // stored per company.
        Assert.Equal("", Db.GetRubros().Single(r => r.Id == id).CuentaContable);
        Db.UpdateRubro(new RubroModel { Id = id, Nombre = "BONO ERR CUENTA", CuentaContable = "5.9.99", NombreCuenta = "BONOS E2" });
        Assert.Equal("5.9.99", Db.GetRubros().Single(r => r.Id == id).CuentaContable);

        Db.SetEmpresaActual(1);
        var rubro = Db.GetRubros().Single(r => r.Id == id);
        // Company 1 keeps its own account after the other company's update.
        Assert.Equal(("5.1.01", "BONOS E1"), (rubro.CuentaContable, rubro.NombreCuenta));
    }

    [Fact]
    public void DeleteRubroDesactivaElUsadoEnRolYBorraElLibre()
    {
        int usado = Db.InsertRubro(new RubroModel { Nombre = "MOVILIZACION ERR" });
        int libre = Db.InsertRubro(new RubroModel { Nombre = "REFRIGERIO ERR" });
        // Only "usado" gets a rol row, matched by rubro name.
        Db.UpsertRolDetalle(Ced("01"), "2031-02", "MOVILIZACION ERR", 15m);

        Db.DeleteRubro(usado);
        Db.DeleteRubro(libre);

        var rubros = Db.GetRubros();
        Assert.False(rubros.Single(r => r.Id == usado).Activo);
        Assert.DoesNotContain(rubros, r => r.Id == libre);
    }

    // ===== Rol =====

    [Fact]
    public void UpsertRolDetalleDejaUnaFilaPorEmpleadoPeriodoYRubroNormalizado()
    {
        // "Bono Err." and " BONO ERR " normalize to the same key, so the second write replaces the
        // first value with 25.
        Db.UpsertRolDetalle(Ced("02"), "2031-03", "Bono Err.", 10m);
        Db.UpsertRolDetalle(Ced("02"), "2031-03", " BONO ERR ", 25m);
        Db.UpsertRolDetalle(Ced("03"), "2031-03", "BONO ERR", 7m);
        Db.UpsertRolDetalle(Ced("02"), "2031-04", "BONO ERR", 8m);

        var fila = Assert.Single(Filas(Ced("02"), "2031-03"));
        Assert.Equal(("BONO ERR", 25m), (fila.Rubro, fila.Valor));
        Assert.Single(Filas(Ced("03"), "2031-03"));
        Assert.Equal(8m, Assert.Single(Filas(Ced("02"), "2031-04")).Valor);
    }

    [Fact]
    public void GetRolDetallesDevuelveSoloLaEmpresaActualYElPeriodo()
    {
        Db.SetEmpresaActual(OtraEmpresa.Value);
        Db.UpsertRolDetalle(Ced("04"), "2031-05", "SUELDO MENSUAL", 900m);
        Db.SetEmpresaActual(1);
        Db.UpsertRolDetalle(Ced("04"), "2031-05", "SUELDO MENSUAL", 500m);
        Db.UpsertRolDetalle(Ced("04"), "2031-06", "SUELDO MENSUAL", 600m);

        // The other company's 900 and the other period's 600 are both left out.
        Assert.Equal(500m, Assert.Single(Filas(Ced("04"), "2031-05")).Valor);
    }

    [Fact]
    public void GetRolDetallesFuncionaSobreUnEsquemaNuevo()
    {
        using (var cn = Db.GetConnection())
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // Dropping the table puts the database back into the state of a fresh install for
            // Initialize.
            cmd.CommandText = "DROP TABLE IF EXISTS RolDetalles;";
            cmd.ExecuteNonQuery();
        }

        // Initialize builds the schema, then throws on Linux when RefreshEmpleados names MessageBox.
        var ex = Assert.Throws<FileNotFoundException>(() => Db.Initialize());
        Assert.True(EsFaltaDeWpf(ex));

        // Getting an empty list rather than an exception shows that Initialize recreated
        // RolDetalles before it failed.
        Assert.Empty(Db.GetRolDetalles("2031-07"));
    }

    [Fact]
    public void UnIndiceViejoSinEmpresaNiRubroKeySeBorraYElRolSigueGuardando()
    {
        // An older install's index on RolDetalles(Cedula, Periodo, Rubro).
        using var cn = Db.GetConnection();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "CREATE INDEX IX_RolDetalles_Viejo ON RolDetalles(Cedula, Periodo, Rubro);";
        cmd.ExecuteNonQuery();

        // This upsert is what removes the old index.
        Db.UpsertRolDetalle(Ced("07"), "2031-09", "BONO ERR", 5m);

        Assert.Equal(5m, Assert.Single(Filas(Ced("07"), "2031-09")).Valor);
        cmd.CommandText = "SELECT COUNT(1) FROM sqlite_master WHERE name = 'IX_RolDetalles_Viejo';";
        // SQLite COUNT comes back from ExecuteScalar as a long, hence 0L.
        Assert.Equal(0L, cmd.ExecuteScalar());
    }

    // ===== Préstamos =====

    [Fact]
    public void ClavesDePrestamosPorTipoCoincidenConLasQueBuscaElRol()
    {
        var cedula = Ced("05");
        // The stored types and the rubro names differ in plural form and accents (COMPAÑIA against
        // PRÉSTAMOS COMPAÑÍA), so each assertion checks that both reach the same key.
        foreach (var (tipo, cuota) in new[] { ("QUIROGRAFARIO", 40m), ("HIPOTECARIO", 120m), ("COMPAÑIA", 30m) })
            Db.InsertPrestamo(new PrestamoModel { Cedula = cedula, Tipo = tipo, FechaInicio = new DateTime(2031, 1, 1), CuotaMensual = cuota, Monto = cuota * 10, PlazoMeses = 10 });

        var porTipo = Db.GetDescuentoPrestamosMensualPorTipo(cedula, "2031-08");

        // RolViewModel.AsegurarRolBase looks a loan rubro up by its canonical name less the prefix.
        string Clave(string rubro) => Db.CanonPrestamoRubro(Db.Norm(rubro)).Substring("PRESTAMOS ".Length).Trim();
        Assert.Equal(40m, porTipo[Clave("PRESTAMOS QUIROGRAFARIOS")]);
        Assert.Equal(120m, porTipo[Clave("PRESTAMOS HIPOTECARIOS")]);
        Assert.Equal(30m, porTipo[Clave("PRÉSTAMOS COMPAÑÍA")]);
    }

    // ===== Empleados =====

    [Fact]
    public void EmpleadoInsertadoExisteSoloEnSuEmpresa()
    {
        var emp = new EmpleadoModel { Cedula = Ced("06"), Nombres = "Ana", Apellidos = "Err", Cargo = "Analista", Sueldo = 450.5m };

        // The row is written first; then RefreshEmpleados names MessageBox, which Linux cannot load.
        var ex = Assert.Throws<FileNotFoundException>(() => Db.InsertEmpleado(emp));
        Assert.True(EsFaltaDeWpf(ex));

        Assert.True(Db.ExisteEmpleado(Ced("06")));
        Db.SetEmpresaActual(OtraEmpresa.Value);
        // The same cédula does not exist under the second company.
        Assert.False(Db.ExisteEmpleado(Ced("06")));
    }
}
