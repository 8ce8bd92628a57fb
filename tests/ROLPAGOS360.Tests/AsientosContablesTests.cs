using ROLPAGOS360.Data;

namespace ROLPAGOS360.Tests;

[Collection("Db")]
public class AsientosContablesTests
{
    // Periods of 2042 belong to this class only.

    [Fact]
    public void UpdateAsientoEditableCambiaUnaFilaCompartidaDeEmpresaCero()
    {
        Db.SetEmpresaActual(1);
        // A row from before AsientosContables had EmpresaId: it got the column's default 0.
        using (var cn = Db.GetConnection())
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO AsientosContables (Periodo, Fecha, Tipo, Cuenta, NombreCuenta, Debe, Haber, Referencia, EmpresaId)
VALUES ('2042-02', '2042-02-28', 'OTROS', '110101', 'CAJA', 5, 0, 'ANTES', 0);";
            cmd.ExecuteNonQuery();
        }
        var a = Db.GetAsientos("2042-02", "OTROS").Single();

        Db.UpdateAsientoEditable(a.Id, "110201", "BANCOS", "DESPUES");

        var b = Db.GetAsientos("2042-02", "OTROS").Single();
        Assert.Equal(("110201", "BANCOS", "DESPUES"), (b.Cuenta, b.NombreCuenta, b.Referencia));
    }

    [Fact]
    public void GenerarAsientosRolQueFallaDejaElAsientoAnterior()
    {
        Db.SetEmpresaActual(1);
        Db.UpsertRolDetalle("0987004201", "2042-03", "SUELDO ROLLBACK", 800m);
        Db.GenerarAsientosRol("2042-03");
        Assert.Equal(800m, Db.GetAsientos("2042-03", "ROL").Sum(x => x.Debe));

        // The rol of the period is emptied, so the regeneration finds no details and throws.
        Db.DeleteRolDetalle("0987004201", "2042-03", "SUELDO ROLLBACK");
        Assert.ThrowsAny<Exception>(() => Db.GenerarAsientosRol("2042-03"));

        var rol = Db.GetAsientos("2042-03", "ROL").ToList();
        Assert.Equal(800m, rol.Sum(x => x.Debe));
        Assert.Equal(800m, rol.Sum(x => x.Haber));
    }
}
