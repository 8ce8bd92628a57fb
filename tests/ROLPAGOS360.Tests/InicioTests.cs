/*
 * Checks the licence life cycle and the database steps used at startup. LicenciaTests drives the
 * static LicenciaService through its licence file at ObtenerRutaLicencia: Inicializar reads or
 * creates the file, and LicenciaActual holds the result. InicioDbTests covers login checks,
 * hashing of stored passwords, and creating and switching companies on the shared database of the
 * "Db" collection.
 */
using ROLPAGOS360.Data;
using ROLPAGOS360.Models;
using ROLPAGOS360.Services;

namespace ROLPAGOS360.Tests;

public class LicenciaTests
{
    [Fact]
    public void InstalacionNuevaRecibeDemoDe30DiasConTodosLosModulos()
    {
        // Deleting the licence file makes Inicializar behave as it would on a fresh install.
        if (File.Exists(LicenciaService.ObtenerRutaLicencia()))
            File.Delete(LicenciaService.ObtenerRutaLicencia());

        LicenciaService.Inicializar();

        var lic = LicenciaService.LicenciaActual;
        Assert.True(LicenciaService.LicenciaValida());
        Assert.True(LicenciaService.EsDemoVigente());
        // The expiry is stored as a "yyyy-MM-dd" string, 30 days after today.
        Assert.Equal(DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), lic.Expira);
        Assert.NotEmpty(lic.Modulos);
        // Every module in the demo must be enabled. The module key is the failure message, so a
        // failure names the disabled module.
        Assert.All(lic.Modulos, m => Assert.True(m.Value, m.Key));
    }

    [Fact]
    public void ArchivoAlteradoVuelveADemo()
    {
        // This Inicializar call makes sure a demo file exists before its text is edited.
        LicenciaService.Inicializar();
        var ruta = LicenciaService.ObtenerRutaLicencia();
        // Editing the type in the file by hand must not upgrade the licence. On the next
        // Inicializar the altered file is rejected and the licence falls back to a valid DEMO.
        File.WriteAllText(ruta, File.ReadAllText(ruta).Replace("\"DEMO\"", "\"PRO\""));

        LicenciaService.Inicializar();

        Assert.Equal("DEMO", LicenciaService.LicenciaActual.Tipo);
        Assert.True(LicenciaService.LicenciaValida());
    }

    /// <summary>
    /// One key for each rejection stage, each with its own message: empty, wrong shape, and right
    /// shape with a signature that does not verify.
    /// </summary>
    [Theory]
    [InlineData("", "Clave vacía.")]
    [InlineData("ABC-123", "Formato inválido.")]
    [InlineData("N360-PRO-eyJUaXBvIjoiUFJPIn0.firmafalsa", "Clave inválida.")]
    public void ActivarConClaveRechazaClavesMalas(string clave, string esperado)
    {
        Assert.False(LicenciaService.ActivarConClave(clave, out var mensaje));
        Assert.Equal(esperado, mensaje);
    }
}

[Collection("Db")]
public class InicioDbTests
{
    [Fact]
    public void ValidarUsuarioIgnoraMayusculasYRecortaContrasena()
    {
        // The user name matches whatever its case, and spaces around the password are trimmed
        // before the check. A wrong password gives null.
        Assert.NotNull(Db.ValidarUsuario("DEMO", "  <DEMO_PASSWORD> "));
        Assert.Null(Db.ValidarUsuario("demo", "otra"));
    }

    [Fact]
    public void ContrasenasSeGuardanComoHashTambienLasDeUnaBaseVieja()
    {
        // Reads the stored password column directly, so the test sees what is actually saved and
        // not what ValidarUsuario accepts.
        string Guardada(string usuario)
        {
            using var cn = Db.GetConnection();
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT Contrasena FROM Usuarios WHERE Usuario = $u;";
            cmd.Parameters.AddWithValue("$u", usuario);
            return (string)cmd.ExecuteScalar()!;
        }
        // A user row as an older database holds it, in plain text.
        using (var cn = Db.GetConnection())
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // INSERT OR REPLACE is SQLite syntax. It rewrites the row if "contadora" is already
            // there from an earlier run.
            cmd.CommandText = "INSERT OR REPLACE INTO Usuarios (Usuario, Contrasena, Rol, EmpresaId, Activo) VALUES ('contadora', 'Clave-2031', 'admin', 1, 1);";
            cmd.ExecuteNonQuery();
        }

        // EnsureUsuariosTable has to turn plain-text passwords already in the table into hashes,
        // the seeded demo user's included.
        Db.EnsureUsuariosTable();

        Assert.NotEqual("Clave-2031", Guardada("contadora"));
        Assert.DoesNotContain("<DEMO_PASSWORD>", Guardada("demo"));
        Assert.NotNull(Db.ValidarUsuario("contadora", " Clave-2031 "));
        // Trimming is the only normalisation. Changing the case of the password still fails.
        Assert.Null(Db.ValidarUsuario("contadora", "clave-2031"));
        Assert.NotNull(Db.ValidarUsuario("demo", "<DEMO_PASSWORD>"));
    }

    [Fact]
    public void CrearEmpresaConBaseCopiaCuentasYSetEmpresaActualQueda()
    {
        Db.SetEmpresaActual(1);
        // The rubro is created while company 1 is current, with its account code and name.
        int rubroId = Db.InsertRubro(new RubroModel { Nombre = "BONO EMPRESA", Tipo = "INGRESO", CuentaContable = "4.1.01", NombreCuenta = "BONOS" });

        // The new company is built from company 1. Once it is current, the same rubro Id must
        // still come back with its account code.
        int nueva = Db.CrearEmpresaConBase(new EmpresaModel { RazonSocial = "SEGUNDA S.A.", NombreComercial = "SEGUNDA" }, empresaBaseId: 1);
        Db.SetEmpresaActual(nueva);

        Assert.Equal(nueva, Db.EmpresaActualId);
        var rubro = Db.GetRubros().Single(r => r.Id == rubroId);
        Assert.Equal("4.1.01", rubro.CuentaContable);
        // Company 1 is set back for the tests that follow. There is no finally, so a failed
        // assertion above leaves the new company current.
        Db.SetEmpresaActual(1);
    }
}
