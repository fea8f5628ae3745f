/*
 * Checks database start-up and the choice of personal profile against a fresh test database. The
 * first test reads the seeded state, runs the initializer again on an intact database, then strips
 * the invoice due-date column and the migration history and runs it once more. Each step opens a
 * new context, so every assertion reads stored rows rather than entities tracked from an earlier
 * step. The second test adds two students, gives one of them an enrolment, and checks which
 * student the resolver returns and stores.
 */
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Data.Runtime;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GarveRia.Tests;

public class DataTests
{
    [Fact]
    public async Task Initializer_CreatesSchemaSeedsAndRecordsMigrationsOnce()
    {
        using var db = await TestDb.CreateAsync();
        await using (var context = db.NewContext())
        {
            // Ordering by id keeps the comparison independent of insert order; the six ids listed
            // here are the same six counted after each later start.
            Assert.Equal(
                ["0001-financial-schema", "0002-credit-schema", "0003-benefits-schema", "0004-academic-history-schema", "0005-collections-schema", "0006-personal-profile-owner"],
                await context.SchemaMigrationHistories.OrderBy(x => x.MigrationId).Select(x => x.MigrationId).ToListAsync());
            var config = await context.ConfiguracionesSistema.SingleAsync();
            Assert.Equal(2500m, config.CostoPorCredito);
            Assert.Equal(1, await context.PeriodosAcademicos.CountAsync(x => x.Activo));
            Assert.True(await context.Carreras.AnyAsync());
        }

        // A second start finds everything in place and writes nothing again.
        await using (var context = db.NewContext())
        {
            await new DatabaseInitializer(context).InitializeAsync();
        }
        await using (var context = db.NewContext())
        {
            Assert.Equal(6, await context.SchemaMigrationHistories.CountAsync());
            Assert.Equal(1, await context.ConfiguracionesSistema.CountAsync());
            Assert.Equal(1, await context.PeriodosAcademicos.CountAsync());
        }

        // A database from before the migrations, without the invoice due date, is brought up to date.
        await using (var context = db.NewContext())
        {
            // The index is dropped first because SQLite cannot drop a column that an index still
            // uses. Emptying the history leaves the initializer with no record of any migration
            // having run.
            await context.Database.ExecuteSqlRawAsync("""
                DROP INDEX "IX_Facturas_FechaVencimiento_Estado";
                ALTER TABLE "Facturas" DROP COLUMN "FechaVencimiento";
                DELETE FROM "SchemaMigrationHistories";
                """);
        }
        await using (var context = db.NewContext())
        {
            await new DatabaseInitializer(context).InitializeAsync();
        }
        await using (var context = db.NewContext())
        {
            Assert.Equal(6, await context.SchemaMigrationHistories.CountAsync());
            // Loading every invoice selects the mapped FechaVencimiento column, so this query only
            // succeeds if the initializer put the dropped column back.
            Assert.Empty(await context.Facturas.ToListAsync());
        }
    }

    [Fact]
    public async Task ProfileResolver_PrefersConfiguredStudentElseMostActiveAndStoresPick()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var carreraId = await context.Carreras.Select(x => x.CarreraId).FirstAsync();
        var periodoId = await context.PeriodosAcademicos.Select(x => x.PeriodoAcademicoId).FirstAsync();
        var quiet = new Estudiante { Matricula = "A-1", Nombres = "Ana", Apellidos = "Uno", CarreraId = carreraId };
        var busy = new Estudiante { Matricula = "B-2", Nombres = "Beto", Apellidos = "Dos", CarreraId = carreraId };
        context.Estudiantes.AddRange(quiet, busy);
        await context.SaveChangesAsync();
        // The enrolment is added after the first save because it needs the identity values that
        // saving assigns to both students.
        context.Inscripciones.Add(new Inscripcion { EstudianteId = busy.EstudianteId, PeriodoAcademicoId = periodoId });
        await context.SaveChangesAsync();

        // busy has one enrolment and quiet has none, so with no stored choice busy is picked and
        // written to the single settings row.
        Assert.Equal(busy.EstudianteId, await PersonalProfileResolver.ResolveIdAsync(context));
        Assert.Equal(busy.EstudianteId, (await context.ConfiguracionesSistema.AsNoTracking().SingleAsync()).PerfilPersonalEstudianteId);

        // A configured student outranks activity: quiet is returned even though busy still holds
        // the only enrolment.
        var config = await context.ConfiguracionesSistema.SingleAsync();
        config.PerfilPersonalEstudianteId = quiet.EstudianteId;
        await context.SaveChangesAsync();
        Assert.Equal(quiet.EstudianteId, await PersonalProfileResolver.ResolveIdAsync(context));
    }
}
