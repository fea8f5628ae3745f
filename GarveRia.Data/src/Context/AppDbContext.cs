/*
 * Maps the application's entities (Carrera, Materia, Estudiante, Factura, Pago, CajaSesion,
 * CreditoEstudiantil, BecaDescuento, AcuerdoPago and others) to a database through Entity
 * Framework Core. Callers query and save through the DbSet properties. OnModelCreating fixes
 * column lengths, required columns, decimal precision, indexes and how deletes spread between
 * related rows. Configuration for one entity is split across several blocks, and EF Core merges
 * every call made for the same entity type into one model. It builds that model once per context
 * type and caches it.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Entities;

namespace GarveRia.Data.Context;

/// <summary>
/// Adds no fields of its own; its only logic is the model configuration in OnModelCreating, so
/// changing a table's shape means editing that method and keeping the real database in line with
/// it.
/// </summary>
public class AppDbContext : DbContext
{
    /// <summary>
    /// Takes fully built options, so the database provider and connection are chosen by whoever
    /// creates the context; OnConfiguring is not overridden, so nothing here adds or changes that
    /// setup.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set is an expression-bodied getter that calls Set&lt;T&gt;() on every access, so there
    /// is no setter and the property cannot be left null or replaced by callers.
    /// </summary>
    public DbSet<Carrera> Carreras => Set<Carrera>();
    public DbSet<Materia> Materias => Set<Materia>();
    public DbSet<MateriaPrerrequisito> MateriaPrerrequisitos => Set<MateriaPrerrequisito>();
    public DbSet<Estudiante> Estudiantes => Set<Estudiante>();
    public DbSet<PeriodoAcademico> PeriodosAcademicos => Set<PeriodoAcademico>();
    public DbSet<HistorialMateria> HistorialMaterias => Set<HistorialMateria>();
    public DbSet<Inscripcion> Inscripciones => Set<Inscripcion>();
    public DbSet<InscripcionDetalle> InscripcionDetalles => Set<InscripcionDetalle>();
    public DbSet<Factura> Facturas => Set<Factura>();
    public DbSet<Pago> Pagos => Set<Pago>();
    public DbSet<PagoAnulacion> PagosAnulaciones => Set<PagoAnulacion>();
    public DbSet<CajaSesion> CajasSesiones => Set<CajaSesion>();
    public DbSet<MovimientoCaja> MovimientosCaja => Set<MovimientoCaja>();
    public DbSet<BecaDescuento> BecasDescuentos => Set<BecaDescuento>();
    public DbSet<BecaAsignacion> BecasAsignaciones => Set<BecaAsignacion>();
    public DbSet<BecaAplicacion> BecasAplicaciones => Set<BecaAplicacion>();
    public DbSet<ConfiguracionSistema> ConfiguracionesSistema => Set<ConfiguracionSistema>();
    public DbSet<Usuario> Usuarios => Set<Usuario>();
    public DbSet<LicenciaSistema> LicenciasSistema => Set<LicenciaSistema>();
    public DbSet<LogSistema> LogsSistema => Set<LogSistema>();
    public DbSet<CreditoEstudiantil> CreditosEstudiantiles => Set<CreditoEstudiantil>();
    public DbSet<CreditoCuota> CreditoCuotas => Set<CreditoCuota>();
    public DbSet<CreditoPagoAplicacion> CreditoPagoAplicaciones => Set<CreditoPagoAplicacion>();
    public DbSet<GestionCobranza> GestionesCobranza => Set<GestionCobranza>();
    public DbSet<AcuerdoPago> AcuerdosPago => Set<AcuerdoPago>();
    public DbSet<AcuerdoPagoCuota> AcuerdosPagoCuotas => Set<AcuerdoPagoCuota>();
    /// <summary>
    /// Backs the migration history rows configured first in OnModelCreating, where MigrationId is
    /// unique and required.
    /// </summary>
    public DbSet<SchemaMigrationHistory> SchemaMigrationHistories => Set<SchemaMigrationHistory>();

    /// <summary>
    /// EF Core calls this when it first builds the model for this context type and then reuses the
    /// cached result, so edits here apply only to new processes and describe the schema rather than
    /// change an existing database.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Runs the base configuration first so everything below is applied on top of it; for the
        // same facet on the same property, the later call here wins.
        base.OnModelCreating(modelBuilder);

        // A unique index, so saving a second history row with an existing MigrationId fails at
        // SaveChanges with a database error instead of creating a duplicate.
        modelBuilder.Entity<SchemaMigrationHistory>()
            .HasIndex(x => x.MigrationId)
            .IsUnique();

        // Required plus a maximum length gives a non-nullable column bounded at 120 characters; a
        // longer id does not fit the column.
        modelBuilder.Entity<SchemaMigrationHistory>()
            .Property(x => x.MigrationId)
            .HasMaxLength(120)
            .IsRequired();

        modelBuilder.Entity<SchemaMigrationHistory>()
            .Property(x => x.Description)
            .HasMaxLength(500)
            .IsRequired();

        modelBuilder.Entity<SchemaMigrationHistory>()
            .Property(x => x.ApplicationVersion)
            .HasMaxLength(30)
            .IsRequired();


        // Non-unique, so several configuration rows may share one PerfilPersonalEstudianteId; the
        // index only speeds lookups by it.
        modelBuilder.Entity<ConfiguracionSistema>()
            .HasIndex(x => x.PerfilPersonalEstudianteId);

        // Login names are unique in the table, so creating a Usuario with an existing UsuarioLogin
        // fails on save; whether values differing only in letter case collide depends on the
        // database collation, not on this code.
        modelBuilder.Entity<Usuario>()
            .HasIndex(x => x.UsuarioLogin)
            .IsUnique();

        modelBuilder.Entity<Usuario>()
            .Property(x => x.NombreCompleto)
            .HasMaxLength(150)
            .IsRequired();

        modelBuilder.Entity<Usuario>()
            .Property(x => x.UsuarioLogin)
            .HasMaxLength(80)
            .IsRequired();

        // Stores whatever string the caller has already produced; 255 characters bounds its
        // length, so an output longer than that would not fit.
        modelBuilder.Entity<Usuario>()
            .Property(x => x.PasswordHash)
            .HasMaxLength(255)
            .IsRequired();

        // Codigo is unique for Carrera, and the same holds separately for Materia and
        // BecaDescuento below; the same code may exist once in each of those tables.
        modelBuilder.Entity<Carrera>()
            .HasIndex(x => x.Codigo)
            .IsUnique();

        modelBuilder.Entity<Carrera>()
            .Property(x => x.Codigo)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<Carrera>()
            .Property(x => x.Nombre)
            .HasMaxLength(150)
            .IsRequired();

        modelBuilder.Entity<Materia>()
            .HasIndex(x => x.Codigo)
            .IsUnique();

        modelBuilder.Entity<Materia>()
            .Property(x => x.Codigo)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<Materia>()
            .Property(x => x.Nombre)
            .HasMaxLength(160)
            .IsRequired();

        // Seven characters is exactly a '#' followed by six hexadecimal digits, such as '#3366CC';
        // the column only limits length and does not check the format.
        modelBuilder.Entity<Materia>()
            .Property(x => x.ColorHex)
            .HasMaxLength(7)
            .IsRequired();

        modelBuilder.Entity<PeriodoAcademico>()
            .Property(x => x.Nombre)
            .HasMaxLength(120)
            .IsRequired();

        // Matricula is unique, so two Estudiante rows cannot share one, and a save that tries it
        // fails.
        modelBuilder.Entity<Estudiante>()
            .HasIndex(x => x.Matricula)
            .IsUnique();

        modelBuilder.Entity<Estudiante>()
            .Property(x => x.Matricula)
            .HasMaxLength(40)
            .IsRequired();

        modelBuilder.Entity<Estudiante>()
            .Property(x => x.Nombres)
            .HasMaxLength(100)
            .IsRequired();

        modelBuilder.Entity<Estudiante>()
            .Property(x => x.Apellidos)
            .HasMaxLength(100)
            .IsRequired();

        // Documento, Telefono and Email get lengths but no IsRequired call, so whether they accept
        // null follows from their property types by EF Core convention.
        modelBuilder.Entity<Estudiante>()
            .Property(x => x.Documento)
            .HasMaxLength(40);

        modelBuilder.Entity<Estudiante>()
            .Property(x => x.Telefono)
            .HasMaxLength(30);

        modelBuilder.Entity<Estudiante>()
            .Property(x => x.Email)
            .HasMaxLength(150);

        modelBuilder.Entity<Estudiante>()
            .Property(x => x.EstadoAcademico)
            .HasMaxLength(30)
            .IsRequired();

        // NumeroFactura is unique, but no length is set here for it, so its column uses the
        // provider's default size.
        modelBuilder.Entity<Factura>()
            .HasIndex(x => x.NumeroFactura)
            .IsUnique();

        // A duplicate NumeroRecibo makes the save fail; its length of 50 is set further down with
        // TipoPago.
        modelBuilder.Entity<Pago>()
            .HasIndex(x => x.NumeroRecibo)
            .IsUnique();

        // Together with the one-to-one mapping further down, this unique index lets a Pago have at
        // most one PagoAnulacion; a second annulment row for the same PagoId fails on save.
        modelBuilder.Entity<PagoAnulacion>()
            .HasIndex(x => x.PagoId)
            .IsUnique();

        // Indexed but not unique, so nothing in this model limits how many sessions share the same
        // Estado at once.
        modelBuilder.Entity<CajaSesion>()
            .HasIndex(x => x.Estado);

        // Column order matters: the index serves lookups by session and then by date within it,
        // such as the movements of one session between two dates, but not a filter on Fecha alone.
        modelBuilder.Entity<MovimientoCaja>()
            .HasIndex(x => new { x.CajaSesionId, x.Fecha });

        // A Materia can appear only once per Inscripcion; adding the same MateriaId twice to one
        // enrollment fails on save, while the same Materia under different Inscripcion rows is
        // allowed.
        modelBuilder.Entity<InscripcionDetalle>()
            .HasIndex(x => new { x.InscripcionId, x.MateriaId })
            .IsUnique();

        modelBuilder.Entity<Inscripcion>()
            .Property(x => x.Estado)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<InscripcionDetalle>()
            .Property(x => x.Horario)
            .HasMaxLength(120);

        // Both HistorialMateria indexes are non-unique, so rows may repeat the same EstudianteId,
        // MateriaId and Intento; they only speed lookups by student and period or by student and
        // Materia.
        modelBuilder.Entity<HistorialMateria>()
            .HasIndex(x => new { x.EstudianteId, x.PeriodoAcademicoId });

        modelBuilder.Entity<HistorialMateria>()
            .HasIndex(x => new { x.EstudianteId, x.MateriaId, x.Intento });

        modelBuilder.Entity<HistorialMateria>()
            .Property(x => x.Estado)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<HistorialMateria>()
            .Property(x => x.CalificacionLiteral)
            .HasMaxLength(5)
            .IsRequired();

        // Required, so null cannot be stored here; a row with nothing to note needs at least an
        // empty string.
        modelBuilder.Entity<HistorialMateria>()
            .Property(x => x.Observaciones)
            .HasMaxLength(1000)
            .IsRequired();

        modelBuilder.Entity<HistorialMateria>()
            .Property(x => x.RegistradoPor)
            .HasMaxLength(150)
            .IsRequired();


        // Factura is configured in several separate blocks in this method; EF Core merges them
        // into one entity, so each block adds to the earlier ones.
        modelBuilder.Entity<Factura>()
            .Property(x => x.Estado)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<Pago>()
            .Property(x => x.TipoPago)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<Pago>()
            .Property(x => x.NumeroRecibo)
            .HasMaxLength(50)
            .IsRequired();

        modelBuilder.Entity<CajaSesion>()
            .Property(x => x.Estado)
            .HasMaxLength(20)
            .IsRequired();

        modelBuilder.Entity<CajaSesion>()
            .Property(x => x.ObservacionApertura)
            .HasMaxLength(500);

        modelBuilder.Entity<CajaSesion>()
            .Property(x => x.ObservacionCierre)
            .HasMaxLength(500);

        modelBuilder.Entity<MovimientoCaja>()
            .Property(x => x.Tipo)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<MovimientoCaja>()
            .Property(x => x.Concepto)
            .HasMaxLength(200)
            .IsRequired();

        modelBuilder.Entity<MovimientoCaja>()
            .Property(x => x.MetodoPago)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<MovimientoCaja>()
            .Property(x => x.Referencia)
            .HasMaxLength(100);

        modelBuilder.Entity<MovimientoCaja>()
            .Property(x => x.Observacion)
            .HasMaxLength(500);

        modelBuilder.Entity<PagoAnulacion>()
            .Property(x => x.Motivo)
            .HasMaxLength(500)
            .IsRequired();


        // NumeroCredito is unique and required, so each credit needs its own number before it can
        // be saved.
        modelBuilder.Entity<CreditoEstudiantil>()
            .HasIndex(x => x.NumeroCredito)
            .IsUnique();

        // Non-unique, so a Factura may have several credits, even with the same Estado; the index
        // serves finding a factura's credits by Estado.
        modelBuilder.Entity<CreditoEstudiantil>()
            .HasIndex(x => new { x.FacturaId, x.Estado });

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.NumeroCredito)
            .HasMaxLength(50)
            .IsRequired();

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.Estado)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.Observaciones)
            .HasMaxLength(1000);

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.MotivoRechazo)
            .HasMaxLength(500);

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.MotivoCancelacion)
            .HasMaxLength(500);

        // Numbers cuotas uniquely within one credit: credit 5 may have cuotas 1 to 12 and credit 6
        // its own 1 to 12, but a second cuota 3 under credit 5 fails on save.
        modelBuilder.Entity<CreditoCuota>()
            .HasIndex(x => new { x.CreditoEstudiantilId, x.NumeroCuota })
            .IsUnique();

        // Leads with FechaVencimiento, so it supports range scans over due dates, such as cuotas
        // due before a given day, with Estado checked from the same index.
        modelBuilder.Entity<CreditoCuota>()
            .HasIndex(x => new { x.FechaVencimiento, x.Estado });

        modelBuilder.Entity<CreditoCuota>()
            .Property(x => x.Estado)
            .HasMaxLength(30)
            .IsRequired();

        // Non-unique, so one Pago may be applied to the same CreditoCuota in more than one row.
        modelBuilder.Entity<CreditoPagoAplicacion>()
            .HasIndex(x => new { x.PagoId, x.CreditoCuotaId });

        modelBuilder.Entity<BecaDescuento>()
            .HasIndex(x => x.Codigo)
            .IsUnique();

        modelBuilder.Entity<BecaDescuento>()
            .Property(x => x.Codigo)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<BecaDescuento>()
            .Property(x => x.Nombre)
            .HasMaxLength(160)
            .IsRequired();

        modelBuilder.Entity<BecaDescuento>()
            .Property(x => x.Descripcion)
            .HasMaxLength(1000);

        modelBuilder.Entity<BecaDescuento>()
            .Property(x => x.TipoBeneficio)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<BecaDescuento>()
            .Property(x => x.Modalidad)
            .HasMaxLength(30)
            .IsRequired();

        // Non-unique, so a student may hold the same BecaDescuento more than once, even with equal
        // Estado values.
        modelBuilder.Entity<BecaAsignacion>()
            .HasIndex(x => new { x.BecaDescuentoId, x.EstudianteId, x.Estado });

        modelBuilder.Entity<BecaAsignacion>()
            .Property(x => x.Estado)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<BecaAsignacion>()
            .Property(x => x.MotivoSolicitud)
            .HasMaxLength(500);

        modelBuilder.Entity<BecaAsignacion>()
            .Property(x => x.Observaciones)
            .HasMaxLength(1000);

        modelBuilder.Entity<BecaAsignacion>()
            .Property(x => x.MotivoResolucion)
            .HasMaxLength(500);

        modelBuilder.Entity<BecaAplicacion>()
            .HasIndex(x => new { x.BecaAsignacionId, x.FacturaId, x.Estado });

        modelBuilder.Entity<BecaAplicacion>()
            .Property(x => x.Estado)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<BecaAplicacion>()
            .Property(x => x.MotivoReversion)
            .HasMaxLength(500);

        modelBuilder.Entity<Factura>()
            .HasIndex(x => new { x.FechaVencimiento, x.Estado });

        // Leads with EstudianteId, so it serves a student's records ordered or filtered by
        // FechaGestion; the separate index below serves searches by ProximaGestionFecha alone.
        modelBuilder.Entity<GestionCobranza>()
            .HasIndex(x => new { x.EstudianteId, x.FechaGestion });

        modelBuilder.Entity<GestionCobranza>()
            .HasIndex(x => x.ProximaGestionFecha);

        modelBuilder.Entity<GestionCobranza>()
            .Property(x => x.TipoContacto)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<GestionCobranza>()
            .Property(x => x.Resultado)
            .HasMaxLength(50)
            .IsRequired();

        modelBuilder.Entity<GestionCobranza>()
            .Property(x => x.Observaciones)
            .HasMaxLength(1200)
            .IsRequired();

        // NumeroAcuerdo is unique, so each payment agreement needs its own number.
        modelBuilder.Entity<AcuerdoPago>()
            .HasIndex(x => x.NumeroAcuerdo)
            .IsUnique();

        modelBuilder.Entity<AcuerdoPago>()
            .HasIndex(x => new { x.FacturaId, x.Estado });

        modelBuilder.Entity<AcuerdoPago>()
            .Property(x => x.NumeroAcuerdo)
            .HasMaxLength(50)
            .IsRequired();

        modelBuilder.Entity<AcuerdoPago>()
            .Property(x => x.Frecuencia)
            .HasMaxLength(20)
            .IsRequired();

        modelBuilder.Entity<AcuerdoPago>()
            .Property(x => x.Estado)
            .HasMaxLength(30)
            .IsRequired();

        modelBuilder.Entity<AcuerdoPago>()
            .Property(x => x.Observaciones)
            .HasMaxLength(1000)
            .IsRequired();

        // Unlike CreditoEstudiantil.MotivoCancelacion, this one is required, so every AcuerdoPago
        // row needs a non-null value here, whatever its Estado.
        modelBuilder.Entity<AcuerdoPago>()
            .Property(x => x.MotivoCancelacion)
            .HasMaxLength(500)
            .IsRequired();

        // Same per-parent numbering as credit cuotas: NumeroCuota repeats across agreements but
        // not within one AcuerdoPago.
        modelBuilder.Entity<AcuerdoPagoCuota>()
            .HasIndex(x => new { x.AcuerdoPagoId, x.NumeroCuota })
            .IsUnique();

        modelBuilder.Entity<AcuerdoPagoCuota>()
            .HasIndex(x => new { x.FechaVencimiento, x.Estado });

        modelBuilder.Entity<AcuerdoPagoCuota>()
            .Property(x => x.Estado)
            .HasMaxLength(30)
            .IsRequired();

        // Precision 18 with scale 2 keeps two decimals and up to sixteen digits before the point;
        // a third decimal such as 12.345 cannot be stored exactly.
        modelBuilder.Entity<ConfiguracionSistema>()
            .Property(x => x.CostoPorCredito)
            .HasPrecision(18, 2);

        // Holds up to 999.99 with two decimals, so 100.00 and 12.50 fit; the model itself does not
        // cap the value at 100.
        modelBuilder.Entity<BecaDescuento>()
            .Property(x => x.Porcentaje)
            .HasPrecision(5, 2);

        modelBuilder.Entity<BecaDescuento>()
            .Property(x => x.MontoFijo)
            .HasPrecision(18, 2);

        modelBuilder.Entity<BecaDescuento>()
            .Property(x => x.MontoMaximo)
            .HasPrecision(18, 2);

        modelBuilder.Entity<BecaAplicacion>()
            .Property(x => x.MontoAplicado)
            .HasPrecision(18, 2);

        // Also (5,2), so values like 3.75 fit and anything of 1000 or more does not.
        modelBuilder.Entity<Estudiante>()
            .Property(x => x.IndiceAcademico)
            .HasPrecision(5, 2);

        modelBuilder.Entity<HistorialMateria>()
            .Property(x => x.Calificacion)
            .HasPrecision(5, 2);

        // Eight digits with two decimals allows up to 999999.99, wider than Calificacion's 999.99.
        modelBuilder.Entity<HistorialMateria>()
            .Property(x => x.PuntosCalidad)
            .HasPrecision(8, 2);

        // All Factura amounts use (18,2), so Subtotal, Descuento, Mora, Total and BalancePendiente
        // are stored at the same two-decimal scale.
        modelBuilder.Entity<Factura>()
            .Property(x => x.Subtotal)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Factura>()
            .Property(x => x.Descuento)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Factura>()
            .Property(x => x.Mora)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Factura>()
            .Property(x => x.Total)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Factura>()
            .Property(x => x.BalancePendiente)
            .HasPrecision(18, 2);

        modelBuilder.Entity<Pago>()
            .Property(x => x.Monto)
            .HasPrecision(18, 2);

        // The four CajaSesion amounts share (18,2), so Diferencia is stored at the same
        // two-decimal scale as the amounts it sits beside.
        modelBuilder.Entity<CajaSesion>()
            .Property(x => x.MontoInicial)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CajaSesion>()
            .Property(x => x.MontoEsperado)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CajaSesion>()
            .Property(x => x.MontoContado)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CajaSesion>()
            .Property(x => x.Diferencia)
            .HasPrecision(18, 2);

        modelBuilder.Entity<MovimientoCaja>()
            .Property(x => x.Monto)
            .HasPrecision(18, 2);


        // Rates keep four decimals, up to 9999.9999, so 0.1250 and 12.5000 both fit; a fifth
        // decimal such as 0.12345 does not.
        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.TasaInteresAnual)
            .HasPrecision(8, 4);

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.TasaMoraMensual)
            .HasPrecision(8, 4);

        // The CreditoEstudiantil amounts from here through SaldoPendiente are all two-decimal
        // money columns with up to sixteen integer digits.
        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.MontoOriginalFactura)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.AbonadoAntesFinanciar)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.MontoFinanciado)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.InteresTotal)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.MontoTotalCredito)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.CuotaMensual)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.CapitalPendiente)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoEstudiantil>()
            .Property(x => x.SaldoPendiente)
            .HasPrecision(18, 2);

        // CreditoCuota amounts share the same (18,2) scale as the credit totals.
        modelBuilder.Entity<CreditoCuota>()
            .Property(x => x.Capital)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoCuota>()
            .Property(x => x.Interes)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoCuota>()
            .Property(x => x.MontoCuota)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoCuota>()
            .Property(x => x.CapitalPagado)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoCuota>()
            .Property(x => x.InteresPagado)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoCuota>()
            .Property(x => x.MoraGenerada)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoCuota>()
            .Property(x => x.MoraPagada)
            .HasPrecision(18, 2);

        // The split of each payment application into capital, interest and mora uses the same
        // (18,2) scale as the cuota columns.
        modelBuilder.Entity<CreditoPagoAplicacion>()
            .Property(x => x.MontoCapital)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoPagoAplicacion>()
            .Property(x => x.MontoInteres)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoPagoAplicacion>()
            .Property(x => x.MontoMora)
            .HasPrecision(18, 2);

        modelBuilder.Entity<CreditoPagoAplicacion>()
            .Property(x => x.MontoTotal)
            .HasPrecision(18, 2);

        modelBuilder.Entity<GestionCobranza>()
            .Property(x => x.MontoCompromisoPago)
            .HasPrecision(18, 2);

        modelBuilder.Entity<AcuerdoPago>()
            .Property(x => x.MontoAcordado)
            .HasPrecision(18, 2);

        modelBuilder.Entity<AcuerdoPago>()
            .Property(x => x.BalanceFacturaAlCrear)
            .HasPrecision(18, 2);

        modelBuilder.Entity<AcuerdoPago>()
            .Property(x => x.SaldoPendiente)
            .HasPrecision(18, 2);

        modelBuilder.Entity<AcuerdoPagoCuota>()
            .Property(x => x.Monto)
            .HasPrecision(18, 2);

        modelBuilder.Entity<AcuerdoPagoCuota>()
            .Property(x => x.MontoPagado)
            .HasPrecision(18, 2);

        // One-to-one with the foreign key on PagoAnulacion; Restrict means a Pago with an
        // annulment row cannot be deleted until that row is removed.
        modelBuilder.Entity<PagoAnulacion>()
            .HasOne(x => x.Pago)
            .WithOne(x => x.Anulacion)
            .HasForeignKey<PagoAnulacion>(x => x.PagoId)
            .OnDelete(DeleteBehavior.Restrict);

        // WithMany() without a navigation means Usuario has no collection back to sessions;
        // NoAction makes the database refuse to delete a user still referenced as UsuarioApertura,
        // and the same holds for UsuarioCierre below.
        modelBuilder.Entity<CajaSesion>()
            .HasOne(x => x.UsuarioApertura)
            .WithMany()
            .HasForeignKey(x => x.UsuarioAperturaId)
            .OnDelete(DeleteBehavior.NoAction);

        modelBuilder.Entity<CajaSesion>()
            .HasOne(x => x.UsuarioCierre)
            .WithMany()
            .HasForeignKey(x => x.UsuarioCierreId)
            .OnDelete(DeleteBehavior.NoAction);

        // Restrict, so a CajaSesion that has any MovimientoCaja cannot be deleted.
        modelBuilder.Entity<MovimientoCaja>()
            .HasOne(x => x.CajaSesion)
            .WithMany(x => x.Movimientos)
            .HasForeignKey(x => x.CajaSesionId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a Pago keeps its cash movements and clears their PagoId, which requires that
        // foreign key to be nullable.
        modelBuilder.Entity<MovimientoCaja>()
            .HasOne(x => x.Pago)
            .WithMany(x => x.MovimientosCaja)
            .HasForeignKey(x => x.PagoId)
            .OnDelete(DeleteBehavior.SetNull);

        // Deleting a Usuario keeps the cash movement and clears UsuarioId; PagoAnulacion below
        // does the same for its Usuario.
        modelBuilder.Entity<MovimientoCaja>()
            .HasOne(x => x.Usuario)
            .WithMany()
            .HasForeignKey(x => x.UsuarioId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<PagoAnulacion>()
            .HasOne(x => x.Usuario)
            .WithMany()
            .HasForeignKey(x => x.UsuarioId)
            .OnDelete(DeleteBehavior.SetNull);


        // Restrict on both the Estudiante and the Factura, so neither can be deleted while a
        // credit points at it.
        modelBuilder.Entity<CreditoEstudiantil>()
            .HasOne(x => x.Estudiante)
            .WithMany(x => x.CreditosEstudiantiles)
            .HasForeignKey(x => x.EstudianteId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<CreditoEstudiantil>()
            .HasOne(x => x.Factura)
            .WithMany(x => x.CreditosEstudiantiles)
            .HasForeignKey(x => x.FacturaId)
            .OnDelete(DeleteBehavior.Restrict);

        // Creator and approver links use NoAction, so the database rejects deleting a Usuario
        // still named on a credit.
        modelBuilder.Entity<CreditoEstudiantil>()
            .HasOne(x => x.UsuarioCreador)
            .WithMany()
            .HasForeignKey(x => x.UsuarioCreadorId)
            .OnDelete(DeleteBehavior.NoAction);

        modelBuilder.Entity<CreditoEstudiantil>()
            .HasOne(x => x.UsuarioAprobador)
            .WithMany()
            .HasForeignKey(x => x.UsuarioAprobadorId)
            .OnDelete(DeleteBehavior.NoAction);

        // Deleting a CreditoEstudiantil also deletes its cuotas, but the Restrict links from
        // CreditoPagoAplicacion to the credit and to its cuotas block that delete once any payment
        // has been applied.
        modelBuilder.Entity<CreditoCuota>()
            .HasOne(x => x.CreditoEstudiantil)
            .WithMany(x => x.Cuotas)
            .HasForeignKey(x => x.CreditoEstudiantilId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<CreditoPagoAplicacion>()
            .HasOne(x => x.CreditoEstudiantil)
            .WithMany(x => x.AplicacionesPago)
            .HasForeignKey(x => x.CreditoEstudiantilId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<CreditoPagoAplicacion>()
            .HasOne(x => x.CreditoCuota)
            .WithMany(x => x.AplicacionesPago)
            .HasForeignKey(x => x.CreditoCuotaId)
            .OnDelete(DeleteBehavior.Restrict);

        // Restrict here, unlike SetNull from MovimientoCaja, so a Pago already applied to a credit
        // cuota cannot be deleted.
        modelBuilder.Entity<CreditoPagoAplicacion>()
            .HasOne(x => x.Pago)
            .WithMany(x => x.AplicacionesCredito)
            .HasForeignKey(x => x.PagoId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a PeriodoAcademico or Carrera keeps the BecaDescuento and clears its link, as
        // does deleting the creating Usuario below.
        modelBuilder.Entity<BecaDescuento>()
            .HasOne(x => x.PeriodoAcademico)
            .WithMany()
            .HasForeignKey(x => x.PeriodoAcademicoId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<BecaDescuento>()
            .HasOne(x => x.Carrera)
            .WithMany()
            .HasForeignKey(x => x.CarreraId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<BecaDescuento>()
            .HasOne(x => x.UsuarioCreador)
            .WithMany()
            .HasForeignKey(x => x.UsuarioCreadorId)
            .OnDelete(DeleteBehavior.SetNull);

        // Restrict on both ends, so a BecaDescuento or Estudiante with any BecaAsignacion cannot
        // be deleted.
        modelBuilder.Entity<BecaAsignacion>()
            .HasOne(x => x.BecaDescuento)
            .WithMany(x => x.Asignaciones)
            .HasForeignKey(x => x.BecaDescuentoId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<BecaAsignacion>()
            .HasOne(x => x.Estudiante)
            .WithMany(x => x.BecasAsignadas)
            .HasForeignKey(x => x.EstudianteId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<BecaAsignacion>()
            .HasOne(x => x.UsuarioSolicitante)
            .WithMany()
            .HasForeignKey(x => x.UsuarioSolicitanteId)
            .OnDelete(DeleteBehavior.NoAction);

        modelBuilder.Entity<BecaAsignacion>()
            .HasOne(x => x.UsuarioAprobador)
            .WithMany()
            .HasForeignKey(x => x.UsuarioAprobadorId)
            .OnDelete(DeleteBehavior.NoAction);

        // Restrict from BecaAplicacion blocks deleting an assignment or a Factura once a benefit
        // has been applied to it.
        modelBuilder.Entity<BecaAplicacion>()
            .HasOne(x => x.BecaAsignacion)
            .WithMany(x => x.Aplicaciones)
            .HasForeignKey(x => x.BecaAsignacionId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<BecaAplicacion>()
            .HasOne(x => x.Factura)
            .WithMany(x => x.AplicacionesBeneficios)
            .HasForeignKey(x => x.FacturaId)
            .OnDelete(DeleteBehavior.Restrict);

        // The applying Usuario is cleared on delete, while UsuarioReversion below uses NoAction,
        // so deleting a user named as reverser is refused.
        modelBuilder.Entity<BecaAplicacion>()
            .HasOne(x => x.Usuario)
            .WithMany()
            .HasForeignKey(x => x.UsuarioId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<BecaAplicacion>()
            .HasOne(x => x.UsuarioReversion)
            .WithMany()
            .HasForeignKey(x => x.UsuarioReversionId)
            .OnDelete(DeleteBehavior.NoAction);

        modelBuilder.Entity<GestionCobranza>()
            .HasOne(x => x.Estudiante)
            .WithMany(x => x.GestionesCobranza)
            .HasForeignKey(x => x.EstudianteId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a Factura keeps collection records and clears FacturaId, but the Restrict links
        // from CreditoEstudiantil, BecaAplicacion and AcuerdoPago still block deleting a Factura
        // that has any of those.
        modelBuilder.Entity<GestionCobranza>()
            .HasOne(x => x.Factura)
            .WithMany(x => x.GestionesCobranza)
            .HasForeignKey(x => x.FacturaId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<GestionCobranza>()
            .HasOne(x => x.Usuario)
            .WithMany()
            .HasForeignKey(x => x.UsuarioId)
            .OnDelete(DeleteBehavior.SetNull);

        // Restrict on Estudiante and Factura, matching the credit rules, so agreements must be
        // removed before either parent.
        modelBuilder.Entity<AcuerdoPago>()
            .HasOne(x => x.Estudiante)
            .WithMany(x => x.AcuerdosPago)
            .HasForeignKey(x => x.EstudianteId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<AcuerdoPago>()
            .HasOne(x => x.Factura)
            .WithMany(x => x.AcuerdosPago)
            .HasForeignKey(x => x.FacturaId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<AcuerdoPago>()
            .HasOne(x => x.UsuarioCreador)
            .WithMany()
            .HasForeignKey(x => x.UsuarioCreadorId)
            .OnDelete(DeleteBehavior.NoAction);

        modelBuilder.Entity<AcuerdoPago>()
            .HasOne(x => x.UsuarioCancelador)
            .WithMany()
            .HasForeignKey(x => x.UsuarioCanceladorId)
            .OnDelete(DeleteBehavior.NoAction);

        // Deleting an AcuerdoPago deletes its cuotas with it, since nothing here restricts the
        // cuotas.
        modelBuilder.Entity<AcuerdoPagoCuota>()
            .HasOne(x => x.AcuerdoPago)
            .WithMany(x => x.Cuotas)
            .HasForeignKey(x => x.AcuerdoPagoId)
            .OnDelete(DeleteBehavior.Cascade);


        // Each (MateriaId, PrerrequisitoMateriaId) pair can be stored once; the reversed pair is a
        // different key and is not blocked by this index.
        modelBuilder.Entity<MateriaPrerrequisito>()
            .HasIndex(x => new { x.MateriaId, x.PrerrequisitoMateriaId })
            .IsUnique();

        // Both ends point at Materia, and both use Restrict, so a Materia on either side of any
        // prerequisite row cannot be deleted until that row is gone.
        modelBuilder.Entity<MateriaPrerrequisito>()
            .HasOne(x => x.Materia)
            .WithMany(x => x.Prerrequisitos)
            .HasForeignKey(x => x.MateriaId)
            .OnDelete(DeleteBehavior.Restrict);

        // Second relationship to Materia with no inverse collection, so only
        // Materia.Prerrequisitos can be navigated; the prerequisite side is reached only through
        // this foreign key.
        modelBuilder.Entity<MateriaPrerrequisito>()
            .HasOne(x => x.PrerrequisitoMateria)
            .WithMany()
            .HasForeignKey(x => x.PrerrequisitoMateriaId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
