/*
 * Code-behind for a WPF page that maintains benefit programs, assigns them to eligible students
 * and applies approved assignments to invoices, using IBecaService for those operations and
 * IAcademicoService for the period and career lists. CargarTodoAsync is the shared reload path: it
 * refills catalogs, summary counters, the program grid and the assignment grid in that order, and
 * every write handler calls it after a successful service call, passing the id to reselect. Two
 * fields carry page state: _programaActualId binds the program form to a stored program, and
 * _detalleActual holds the assignment record whose Estado decides which assignment actions are
 * enabled. The _loading flag stops overlapping reloads and keeps grid selection handlers quiet
 * while ItemsSource is being replaced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages
{
    public partial class BecasPage : Page
    {
        private readonly IBecaService _service;
        private readonly IAcademicoService _academicoService;
        /// <summary>
        /// Last result of BuscarProgramasAsync; it feeds both the program grid and, after
        /// filtering, the assignment program combo.
        /// </summary>
        private List<BecaProgramaListaDto> _programas = new();
        /// <summary>
        /// Reentrancy flag for CargarTodoAsync, also checked by selection handlers so that
        /// selections made in code during a reload don't start their own loads.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Id sent as BecaDescuentoId on save; LimpiarPrograma sets it to 0, and MostrarPrograma or
        /// a successful save set it to a stored program's id.
        /// </summary>
        private int _programaActualId;
        /// <summary>
        /// Assignment whose detail is on screen, or null when none is; approve, reject, cancel,
        /// apply and revert all take their id from here.
        /// </summary>
        private BecaDetalleDto? _detalleActual;

        public BecasPage(IBecaService service, IAcademicoService academicoService)
        {
            InitializeComponent();
            _service = service;
            _academicoService = academicoService;
            // Every Loaded event runs a full reload with no id to reselect, so programs fall back
            // to _programaActualId and assignments to _detalleActual.
            Loaded += async (_, _) => await CargarTodoAsync();
        }

        /// <summary>
        /// The optional ids say which program and assignment to reselect after the reload; without
        /// them each loader falls back to the id already held in page state.
        /// </summary>
        private async Task CargarTodoAsync(int? asignacionId = null, int? programaId = null)
        {
            // A call made while a reload is running returns at once without queuing, so the
            // caller's reselect id is dropped.
            if (_loading) return;
            _loading = true;
            try
            {
                // Catalogs load first because MostrarPrograma, reached from CargarProgramasAsync,
                // sets SelectedValue on the period and career combos and needs their items to
                // exist already.
                await CargarCatalogosAsync();
                await CargarResumenAsync();
                await CargarProgramasAsync(programaId);
                await CargarAsignacionesAsync(asignacionId);
            }
            catch (Exception ex)
            {
                ShowError("No se pudo cargar el módulo de becas y beneficios.", ex);
            }
            finally { _loading = false; }
        }

        private async Task CargarCatalogosAsync()
        {
            var periods = await _academicoService.ObtenerPeriodosAsync();
            var careers = await _academicoService.ObtenerCarrerasAsync();

            // A placeholder with id 0 comes first; SelectedNullableId turns 0 into null, so
            // choosing it saves the program with no period restriction.
            var periodOptions = new List<PeriodoAcademico>
            {
                new PeriodoAcademico { PeriodoAcademicoId = 0, Nombre = "Todos los períodos" }
            };
            periodOptions.AddRange(periods);
            CmbPeriodoPrograma.ItemsSource = periodOptions;
            CmbPeriodoPrograma.SelectedIndex = 0;

            var careerOptions = new List<Carrera>
            {
                new Carrera { CarreraId = 0, Nombre = "Todas las carreras" }
            };
            // Inactive careers are offered too, so a program tied to an inactive career still finds
            // its matching SelectedValue.
            careerOptions.AddRange(careers);
            CmbCarreraPrograma.ItemsSource = careerOptions;
            CmbCarreraPrograma.SelectedIndex = 0;
        }

        /// <summary>
        /// Counts are shown with N0, so 1234 becomes "1,234" or "1.234" depending on the current
        /// culture.
        /// </summary>
        private async Task CargarResumenAsync()
        {
            var summary = await _service.ObtenerResumenAsync();
            TxtProgramasActivos.Text = summary.ProgramasActivos.ToString("N0");
            TxtSolicitudesPendientes.Text = summary.SolicitudesPendientes.ToString("N0");
            TxtBeneficiarios.Text = summary.BeneficiariosAprobados.ToString("N0");
            TxtAplicaciones.Text = summary.AplicacionesActivas.ToString("N0");
            TxtTotalOtorgado.Text = Money(summary.TotalOtorgado);
        }

        /// <summary>
        /// The grid is always refilled from the current filter text and status combo, so a program
        /// that no longer matches the filter cannot be reselected.
        /// </summary>
        private async Task CargarProgramasAsync(int? selectedId = null)
        {
            _programas = await _service.BuscarProgramasAsync(TxtFiltroPrograma.Text, SelectedText(CmbEstadoPrograma, "Todos"));
            GridProgramas.ItemsSource = _programas;

            // Only programs that are both active and in force can be chosen for a new assignment,
            // sorted by name.
            CmbProgramaAsignar.ItemsSource = _programas
                .Where(x => x.Activa && x.Vigente)
                .OrderBy(x => x.Nombre)
                .ToList();

            // When no id is passed, the program already open in the form is looked up again, so
            // its fields are refreshed from the new data.
            var targetId = selectedId ?? _programaActualId;
            var selected = _programas.FirstOrDefault(x => x.BecaDescuentoId == targetId);
            if (selected != null)
            {
                GridProgramas.SelectedItem = selected;
                GridProgramas.ScrollIntoView(selected);
                MostrarPrograma(selected);
            }
            else if (_programaActualId == 0)
            {
                // This runs only when nothing matched and no stored program is open; if a program
                // is open but filtered out, the form keeps its values and _programaActualId.
                LimpiarPrograma();
            }
        }

        /// <summary>
        /// The assignment grid is refilled from its own filter; the detail panel is reloaded for
        /// the row that gets selected, or cleared when none matches.
        /// </summary>
        private async Task CargarAsignacionesAsync(int? selectedId = null)
        {
            var assignments = await _service.BuscarAsignacionesAsync(TxtFiltroAsignacion.Text, SelectedText(CmbEstadoAsignacion, "Todos"));
            GridAsignaciones.ItemsSource = assignments;

            // Fallback chain: the passed id, then the id of the assignment shown now, then 0 when
            // no detail is open.
            var targetId = selectedId ?? _detalleActual?.BecaAsignacionId ?? 0;
            var selected = assignments.FirstOrDefault(x => x.BecaAsignacionId == targetId);
            if (selected != null)
            {
                GridAsignaciones.SelectedItem = selected;
                GridAsignaciones.ScrollIntoView(selected);
                await CargarDetalleAsignacionAsync(selected.BecaAsignacionId);
            }
            else
            {
                LimpiarDetalleAsignacion();
            }
        }

        private async void Actualizar_Click(object sender, RoutedEventArgs e)
            => await CargarTodoAsync();

        private async void BuscarPrograma_Click(object sender, RoutedEventArgs e)
        {
            try { await CargarProgramasAsync(); }
            catch (Exception ex) { ShowError("No se pudieron consultar los programas.", ex); }
        }

        private async void BuscarAsignacion_Click(object sender, RoutedEventArgs e)
        {
            try { await CargarAsignacionesAsync(); }
            catch (Exception ex) { ShowError("No se pudieron consultar las solicitudes.", ex); }
        }

        private void NuevoPrograma_Click(object sender, RoutedEventArgs e)
        {
            LimpiarPrograma();
        }

        /// <summary>
        /// Resets the form to a new, unsaved program: id 0, start date today, no end date, one use
        /// per student, approval required, active, with the status button disabled because there is
        /// nothing stored to toggle.
        /// </summary>
        private void LimpiarPrograma()
        {
            _programaActualId = 0;
            TxtCodigo.Clear();
            TxtNombre.Clear();
            TxtDescripcion.Clear();
            TxtValor.Clear();
            TxtMontoMaximo.Clear();
            TxtLimiteBeneficiarios.Clear();
            TxtLimiteUsos.Text = "1";
            CmbTipo.SelectedIndex = 0;
            CmbModalidad.SelectedIndex = 0;
            CmbPeriodoPrograma.SelectedIndex = 0;
            CmbCarreraPrograma.SelectedIndex = 0;
            DpInicio.SelectedDate = DateTime.Today;
            DpFin.SelectedDate = null;
            ChkRequiereAprobacion.IsChecked = true;
            ChkProgramaActivo.IsChecked = true;
            BtnCambiarEstadoPrograma.Content = "Desactivar";
            BtnCambiarEstadoPrograma.IsEnabled = false;
            GridProgramas.SelectedItem = null;
            ActualizarEtiquetaValor();
        }

        private void GridProgramas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // During a reload the selection is set in code and CargarProgramasAsync calls
            // MostrarPrograma itself, so the handler skips that case to avoid filling the form
            // twice.
            if (_loading || GridProgramas.SelectedItem is not BecaProgramaListaDto program) return;
            MostrarPrograma(program);
        }

        /// <summary>
        /// Copies a grid row into the form and records its id, so the next save updates this
        /// program and the status button offers the opposite of its current Activa value.
        /// </summary>
        private void MostrarPrograma(BecaProgramaListaDto program)
        {
            _programaActualId = program.BecaDescuentoId;
            TxtCodigo.Text = program.Codigo;
            TxtNombre.Text = program.Nombre;
            TxtDescripcion.Text = program.Descripcion;
            SelectComboText(CmbTipo, program.TipoBeneficio);
            SelectComboText(CmbModalidad, program.Modalidad);
            // The "0.##" format keeps at most two decimals and omits trailing zeros, so 15.50
            // shows as "15.5" and 20.00 as "20".
            TxtValor.Text = program.Valor.ToString("0.##", CultureInfo.CurrentCulture);
            TxtMontoMaximo.Text = program.MontoMaximo?.ToString("0.##", CultureInfo.CurrentCulture) ?? string.Empty;
            DpInicio.SelectedDate = program.FechaInicio;
            DpFin.SelectedDate = program.FechaFin;
            // A null period or career maps to 0, which selects the placeholder entry added by
            // CargarCatalogosAsync.
            CmbPeriodoPrograma.SelectedValue = program.PeriodoAcademicoId ?? 0;
            CmbCarreraPrograma.SelectedValue = program.CarreraId ?? 0;
            TxtLimiteBeneficiarios.Text = program.LimiteBeneficiarios?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
            TxtLimiteUsos.Text = program.LimiteUsosPorEstudiante.ToString(CultureInfo.CurrentCulture);
            ChkRequiereAprobacion.IsChecked = program.RequiereAprobacion;
            ChkProgramaActivo.IsChecked = program.Activa;
            BtnCambiarEstadoPrograma.Content = program.Activa ? "Desactivar" : "Activar";
            BtnCambiarEstadoPrograma.IsEnabled = true;
            ActualizarEtiquetaValor();
        }

        private void CmbModalidad_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => ActualizarEtiquetaValor();

        /// <summary>
        /// Sets the value caption to "Monto fijo" only for that modality; any other selection,
        /// including none, shows "Porcentaje".
        /// </summary>
        private void ActualizarEtiquetaValor()
        {
            // SelectionChanged can be raised while InitializeComponent is still building the page,
            // before these fields are assigned.
            if (LblValor is null || CmbModalidad is null) return;
            LblValor.Text = SelectedText(CmbModalidad, "Porcentaje") == "Monto fijo" ? "Monto fijo" : "Porcentaje";
        }

        /// <summary>
        /// Validates all numeric and date inputs before calling the service; each failed check
        /// shows a warning and returns without saving.
        /// </summary>
        private async void GuardarPrograma_Click(object sender, RoutedEventArgs e)
        {
            if (!TryParseDecimal(TxtValor.Text, out var value))
            {
                ModernMessageBox.Show("Escriba un valor válido para el beneficio.", "GARVERIA", icon: MessageBoxImage.Warning);
                return;
            }

            // The maximum amount and beneficiary limit may be left blank and become null, but the
            // usage limit must be a whole number, so a blank usage field fails here.
            if (!TryParseNullableDecimal(TxtMontoMaximo.Text, out var maxAmount)
                || !TryParseNullableInt(TxtLimiteBeneficiarios.Text, out var beneficiaryLimit)
                || !int.TryParse(TxtLimiteUsos.Text.Trim(), out var usageLimit))
            {
                ModernMessageBox.Show("Revise el monto máximo y los límites ingresados.", "GARVERIA", icon: MessageBoxImage.Warning);
                return;
            }

            if (DpInicio.SelectedDate is null)
            {
                ModernMessageBox.Show("Seleccione la fecha de inicio.", "GARVERIA", icon: MessageBoxImage.Warning);
                return;
            }

            try
            {
                var modality = SelectedText(CmbModalidad, "Porcentaje");
                // Only the field that matches the modality gets the entered value and the other is
                // sent as 0; with "Monto fijo" and 1500, MontoFijo is 1500 and Porcentaje is 0.
                var saved = await _service.GuardarProgramaAsync(new BecaProgramaGuardarDto
                {
                    BecaDescuentoId = _programaActualId,
                    Codigo = TxtCodigo.Text,
                    Nombre = TxtNombre.Text,
                    Descripcion = TxtDescripcion.Text,
                    TipoBeneficio = SelectedText(CmbTipo, "Beca"),
                    Modalidad = modality,
                    Porcentaje = modality == "Porcentaje" ? value : 0,
                    MontoFijo = modality == "Monto fijo" ? value : 0,
                    MontoMaximo = maxAmount,
                    FechaInicio = DpInicio.SelectedDate.Value,
                    FechaFin = DpFin.SelectedDate,
                    PeriodoAcademicoId = SelectedNullableId(CmbPeriodoPrograma),
                    CarreraId = SelectedNullableId(CmbCarreraPrograma),
                    RequiereAprobacion = ChkRequiereAprobacion.IsChecked == true,
                    LimiteBeneficiarios = beneficiaryLimit,
                    LimiteUsosPorEstudiante = usageLimit,
                    Activa = ChkProgramaActivo.IsChecked == true
                });

                // Binding the form to the returned id means a second save updates this program,
                // even if the reload below does not find it under the current filter.
                _programaActualId = saved.BecaDescuentoId;
                await CargarTodoAsync(programaId: saved.BecaDescuentoId);
                ModernMessageBox.Show("Programa de beneficios guardado correctamente.", "GARVERIA", icon: MessageBoxImage.Information);
            }
            catch (Exception ex) { ShowError("No se pudo guardar el programa.", ex); }
        }

        /// <summary>
        /// Works from the grid's selected row rather than the form, so the confirmation and the new
        /// status come from the loaded Activa value and not from the checkbox.
        /// </summary>
        private async void CambiarEstadoPrograma_Click(object sender, RoutedEventArgs e)
        {
            if (_programaActualId <= 0 || GridProgramas.SelectedItem is not BecaProgramaListaDto selected) return;

            // The new status is the inverse of the stored one: an active program is deactivated
            // and an inactive one activated.
            var activate = !selected.Activa;
            var result = ModernMessageBox.Show(
                $"¿Confirma que desea {(activate ? "activar" : "desactivar")} el programa {selected.Codigo}?",
                "GARVERIA", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                await _service.CambiarEstadoProgramaAsync(selected.BecaDescuentoId, activate);
                await CargarTodoAsync(programaId: selected.BecaDescuentoId);
            }
            catch (Exception ex) { ShowError("No se pudo cambiar el estado del programa.", ex); }
        }

        private async void CmbProgramaAsignar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While a reload runs, this branch is taken even when a program is selected, so the
            // student list is emptied instead of being queried in the middle of the load.
            if (_loading || CmbProgramaAsignar.SelectedItem is not BecaProgramaListaDto program)
            {
                TxtProgramaDetalle.Text = "Seleccione un programa vigente para consultar sus condiciones.";
                CmbEstudianteAsignar.ItemsSource = null;
                return;
            }

            // Builds a five-line summary of the chosen program; the maximum-amount part appears
            // only when MontoMaximo has a value.
            TxtProgramaDetalle.Text =
                $"{program.Codigo} · {program.TipoBeneficio}\n" +
                $"Beneficio: {program.ValorVisual}" + (program.MontoMaximo.HasValue ? $" · Máximo {Money(program.MontoMaximo.Value)}" : string.Empty) + "\n" +
                $"Carrera: {program.Carrera} · Período: {program.Periodo}\n" +
                $"Vigencia: {program.VigenciaVisual} · Usos por estudiante: {program.LimiteUsosPorEstudiante}\n" +
                (program.RequiereAprobacion ? "Requiere aprobación antes de aplicar." : "Se aprueba automáticamente al asignar.");

            await CargarEstudiantesElegiblesAsync();
        }

        private async void BuscarEstudiante_Click(object sender, RoutedEventArgs e)
        {
            try { await CargarEstudiantesElegiblesAsync(); }
            catch (Exception ex) { ShowError("No se pudieron consultar los estudiantes elegibles.", ex); }
        }

        /// <summary>
        /// Queries students for the chosen program using the search box text; without a positive
        /// program id the student list is emptied and no query is made.
        /// </summary>
        private async Task CargarEstudiantesElegiblesAsync()
        {
            // A non-int SelectedValue, or an id of 0 or less, counts as no program selected.
            int? programId = CmbProgramaAsignar.SelectedValue is int selected && selected > 0 ? selected : null;
            if (programId is null)
            {
                CmbEstudianteAsignar.ItemsSource = null;
                return;
            }

            var students = await _service.BuscarEstudiantesAsync(TxtBuscarEstudiante.Text, programId);
            CmbEstudianteAsignar.ItemsSource = students;
            TxtEstudianteDetalle.Text = students.Count == 0
                ? "No se encontraron estudiantes elegibles para este programa."
                : $"{students.Count:N0} estudiante(s) disponible(s).";
        }

        /// <summary>
        /// Shows the chosen student's enrollment id, career and academic index with two decimals,
        /// or a prompt when the selection is cleared.
        /// </summary>
        private void CmbEstudianteAsignar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbEstudianteAsignar.SelectedItem is not BecaEstudianteDto student)
            {
                TxtEstudianteDetalle.Text = "Seleccione un estudiante.";
                return;
            }

            TxtEstudianteDetalle.Text = $"{student.Matricula} · {student.Estudiante}\n{student.Carrera} · Índice {student.IndiceAcademico:N2}";
        }

        /// <summary>
        /// Both the program and the student must be positive int ids; the reason and notes fields
        /// are sent as they are.
        /// </summary>
        private async void CrearAsignacion_Click(object sender, RoutedEventArgs e)
        {
            if (CmbProgramaAsignar.SelectedValue is not int programId || programId <= 0
                || CmbEstudianteAsignar.SelectedValue is not int studentId || studentId <= 0)
            {
                ModernMessageBox.Show("Seleccione un programa y un estudiante elegible.", "GARVERIA", icon: MessageBoxImage.Warning);
                return;
            }

            try
            {
                var created = await _service.CrearAsignacionAsync(new BecaAsignacionCrearDto
                {
                    BecaDescuentoId = programId,
                    EstudianteId = studentId,
                    MotivoSolicitud = TxtMotivoSolicitud.Text,
                    Observaciones = TxtObservacionesAsignacion.Text
                });
                TxtMotivoSolicitud.Clear();
                TxtObservacionesAsignacion.Clear();
                // Reloading with the new assignment id selects it in the grid and opens its
                // detail, so the user sees the record just created.
                await CargarTodoAsync(asignacionId: created.BecaAsignacionId);
                // The message depends only on the Estado returned by the service: "Aprobada" means
                // it was approved at once, and anything else is reported as pending.
                ModernMessageBox.Show(created.Estado == "Aprobada" ? "El beneficio fue asignado y aprobado automáticamente." : "La solicitud fue registrada y quedó pendiente de aprobación.", "GARVERIA", icon: MessageBoxImage.Information);
            }
            catch (Exception ex) { ShowError("No se pudo crear la solicitud o asignación.", ex); }
        }

        private async void GridAsignaciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during a reload because CargarAsignacionesAsync loads the detail for the row
            // it selects.
            if (_loading || GridAsignaciones.SelectedItem is not BecaAsignacionListaDto selected) return;
            try { await CargarDetalleAsignacionAsync(selected.BecaAsignacionId); }
            catch (Exception ex) { ShowError("No se pudo abrir el expediente del beneficio.", ex); }
        }

        /// <summary>
        /// Loads one assignment's detail, writes its summary text, enables actions by Estado and,
        /// for approved assignments only, fetches the invoices it can be applied to.
        /// </summary>
        private async Task CargarDetalleAsignacionAsync(int assignmentId)
        {
            var detalle = await _service.ObtenerDetalleAsync(assignmentId);
            // A reply for an assignment that is no longer selected is discarded.
            if ((GridAsignaciones.SelectedItem as BecaAsignacionListaDto)?.BecaAsignacionId != assignmentId) return;
            _detalleActual = detalle;
            if (_detalleActual is null)
            {
                LimpiarDetalleAsignacion();
                return;
            }

            var detail = _detalleActual;
            // Fixed-amount benefits show as currency and all others as a percentage with two
            // decimals, so a Valor of 25 reads "25.00%".
            var value = detail.Modalidad == "Monto fijo" ? Money(detail.Valor) : $"{detail.Valor:N2}%";
            TxtDetalleAsignacion.Text =
                $"{detail.CodigoBeneficio} · {detail.Beneficio} · {detail.Estado}\n" +
                $"{detail.Matricula} · {detail.Estudiante}\n" +
                $"{detail.Carrera}\n" +
                $"Beneficio: {value}" + (detail.MontoMaximo.HasValue ? $" · Máximo {Money(detail.MontoMaximo.Value)}" : string.Empty) + "\n" +
                $"Solicitud: {detail.FechaSolicitud:dd/MM/yyyy HH:mm} · Límite de usos: {detail.LimiteUsos}\n" +
                $"Motivo: {detail.MotivoSolicitud}" +
                (string.IsNullOrWhiteSpace(detail.MotivoResolucion) ? string.Empty : $"\nResolución: {detail.MotivoResolucion}");

            GridAplicaciones.ItemsSource = detail.Aplicaciones;
            // Approve and reject need "Pendiente"; cancel accepts "Pendiente" or "Aprobada";
            // revert needs at least one application still in the "Aplicada" state.
            BtnAprobar.IsEnabled = detail.Estado == "Pendiente";
            BtnRechazar.IsEnabled = detail.Estado == "Pendiente";
            BtnCancelar.IsEnabled = detail.Estado is "Pendiente" or "Aprobada";
            BtnRevertirAplicacion.IsEnabled = detail.Aplicaciones.Any(x => x.Estado == "Aplicada");

            // Invoices are requested from the service only for approved assignments; every other
            // state gets an empty list, so the apply button stays disabled.
            var invoices = detail.Estado == "Aprobada"
                ? await _service.ObtenerFacturasElegiblesAsync(detail.BecaAsignacionId)
                : new List<BecaFacturaElegibleDto>();
            CmbFacturaElegible.ItemsSource = invoices;
            // Selecting the first invoice right away raises CmbFacturaElegible_SelectionChanged,
            // which fills the invoice detail text.
            CmbFacturaElegible.SelectedIndex = invoices.Count > 0 ? 0 : -1;
            BtnAplicarBeneficio.IsEnabled = invoices.Count > 0;
            TxtFacturaElegibleDetalle.Text = invoices.Count == 0
                ? detail.Estado == "Aprobada"
                    ? "No hay facturas elegibles. Verifique vigencia, período, balance, límite de usos y que no exista un crédito vigente."
                    : "La solicitud debe estar aprobada antes de aplicar el beneficio."
                : "Seleccione la factura que recibirá el beneficio.";
        }

        /// <summary>
        /// Clears _detalleActual as well as the panel, so the action handlers that check it for
        /// null do nothing until another assignment is loaded.
        /// </summary>
        private void LimpiarDetalleAsignacion()
        {
            _detalleActual = null;
            TxtDetalleAsignacion.Text = "Seleccione una solicitud para consultar su expediente.";
            GridAplicaciones.ItemsSource = null;
            CmbFacturaElegible.ItemsSource = null;
            TxtFacturaElegibleDetalle.Text = "Las facturas disponibles aparecerán cuando la asignación esté aprobada.";
            BtnAprobar.IsEnabled = false;
            BtnRechazar.IsEnabled = false;
            BtnCancelar.IsEnabled = false;
            BtnAplicarBeneficio.IsEnabled = false;
            BtnRevertirAplicacion.IsEnabled = false;
        }

        private async void Aprobar_Click(object sender, RoutedEventArgs e)
        {
            if (_detalleActual is null) return;
            var result = ModernMessageBox.Show("¿Aprobar esta solicitud de beneficio?", "GARVERIA", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // The id is read before any await, so the reload selects the approved assignment
                // even if _detalleActual changes while the service call runs.
                var id = _detalleActual.BecaAsignacionId;
                await _service.AprobarAsync(id);
                await CargarTodoAsync(asignacionId: id);
            }
            catch (Exception ex) { ShowError("No se pudo aprobar la solicitud.", ex); }
        }

        private async void Rechazar_Click(object sender, RoutedEventArgs e)
        {
            if (_detalleActual is null) return;

            try
            {
                var id = _detalleActual.BecaAsignacionId;
                // The resolution text is cleared only after a successful call; if the service
                // throws, the typed reason stays for another try.
                await _service.RechazarAsync(id, TxtMotivoResolucion.Text);
                TxtMotivoResolucion.Clear();
                await CargarTodoAsync(asignacionId: id);
            }
            catch (Exception ex) { ShowError("No se pudo rechazar la solicitud.", ex); }
        }

        private async void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            if (_detalleActual is null) return;
            var result = ModernMessageBox.Show("¿Cancelar esta asignación?", "GARVERIA", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                var id = _detalleActual.BecaAsignacionId;
                // Uses the same resolution box as reject and revert, and clears it only on
                // success.
                await _service.CancelarAsync(id, TxtMotivoResolucion.Text);
                TxtMotivoResolucion.Clear();
                await CargarTodoAsync(asignacionId: id);
            }
            catch (Exception ex) { ShowError("No se pudo cancelar la asignación.", ex); }
        }

        /// <summary>
        /// Describes the chosen invoice with its subtotal, current discount, balance and the
        /// estimated benefit.
        /// </summary>
        private void CmbFacturaElegible_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbFacturaElegible.SelectedItem is not BecaFacturaElegibleDto invoice)
            {
                if (_detalleActual?.Estado == "Aprobada")
                    TxtFacturaElegibleDetalle.Text = "No hay una factura elegible seleccionada.";
                BtnAplicarBeneficio.IsEnabled = false;
                return;
            }

            TxtFacturaElegibleDetalle.Text =
                $"{invoice.NumeroFactura} · {invoice.Periodo} · {invoice.Fecha:dd/MM/yyyy}\n" +
                $"Subtotal {Money(invoice.Subtotal)} · Descuento actual {Money(invoice.DescuentoActual)}\n" +
                $"Balance {Money(invoice.BalancePendiente)} · Beneficio estimado {Money(invoice.BeneficioEstimado)}";
            // Apply is enabled only when the estimated benefit is positive, so an invoice with an
            // estimate of 0 cannot be picked for applying.
            BtnAplicarBeneficio.IsEnabled = invoice.BeneficioEstimado > 0;
        }

        private async void AplicarBeneficio_Click(object sender, RoutedEventArgs e)
        {
            // Needs a loaded detail and a positive int invoice id; the second check then supplies
            // the full invoice record used in the confirmation text.
            if (_detalleActual is null || CmbFacturaElegible.SelectedValue is not int invoiceId || invoiceId <= 0) return;
            if (CmbFacturaElegible.SelectedItem is not BecaFacturaElegibleDto invoice) return;

            var result = ModernMessageBox.Show(
                $"¿Aplicar {Money(invoice.BeneficioEstimado)} a la factura {invoice.NumeroFactura}?",
                "GARVERIA", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                var id = _detalleActual.BecaAsignacionId;
                // The final message uses the amounts returned by the service rather than the
                // estimate shown in the confirmation.
                var applied = await _service.AplicarAsync(id, invoiceId);
                await CargarTodoAsync(asignacionId: id);
                ModernMessageBox.Show(
                    $"Beneficio aplicado correctamente.\nFactura: {applied.NumeroFactura}\nMonto: {Money(applied.MontoAplicado)}\nNuevo balance: {Money(applied.NuevoBalance)}",
                    "GARVERIA", icon: MessageBoxImage.Information);
            }
            catch (Exception ex) { ShowError("No se pudo aplicar el beneficio.", ex); }
        }

        /// <summary>
        /// Reverts the application selected in the applications grid, with the resolution box text
        /// as the reason.
        /// </summary>
        private async void RevertirAplicacion_Click(object sender, RoutedEventArgs e)
        {
            if (_detalleActual is null || GridAplicaciones.SelectedItem is not BecaAplicacionDto selected)
            {
                ModernMessageBox.Show("Seleccione una aplicación activa.", "GARVERIA", icon: MessageBoxImage.Information);
                return;
            }

            // Rows whose Estado is anything other than "Aplicada" are reported as already reverted
            // and no service call is made.
            if (selected.Estado != "Aplicada")
            {
                ModernMessageBox.Show("La aplicación seleccionada ya fue revertida.", "GARVERIA", icon: MessageBoxImage.Information);
                return;
            }

            var result = ModernMessageBox.Show(
                $"¿Revertir el beneficio aplicado a {selected.NumeroFactura}?",
                "GARVERIA", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                var id = _detalleActual.BecaAsignacionId;
                await _service.RevertirAplicacionAsync(selected.BecaAplicacionId, TxtMotivoResolucion.Text);
                TxtMotivoResolucion.Clear();
                await CargarTodoAsync(asignacionId: id);
            }
            catch (Exception ex) { ShowError("No se pudo revertir la aplicación.", ex); }
        }

        /// <summary>
        /// The placeholder entries have id 0, so they map to null, as does any non-int value or an
        /// id of 0 or less.
        /// </summary>
        private static int? SelectedNullableId(ComboBox comboBox)
            => comboBox.SelectedValue is int id && id > 0 ? id : null;

        /// <summary>
        /// Reads the Content of a ComboBoxItem; it returns the default when nothing is selected or
        /// the selected item is not a ComboBoxItem.
        /// </summary>
        private static string SelectedText(ComboBox comboBox, string defaultValue)
            => (comboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? defaultValue;

        /// <summary>
        /// Matches item text ignoring case and selects the first match; when no item matches, the
        /// current selection is left unchanged.
        /// </summary>
        private static void SelectComboText(ComboBox comboBox, string value)
        {
            foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Tries three parses in order: current culture without group separators, invariant culture
        /// without them, then current culture with them. In a culture that uses a comma for
        /// decimals, "12.5" fails the first try and parses as 12.5 in the second, while "1.250,75"
        /// parses as 1250.75 only in the third.
        /// </summary>
        private static bool TryParseDecimal(string text, out decimal value)
            => decimal.TryParse(text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)
               || decimal.TryParse(text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value)
               || decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out value);

        /// <summary>
        /// Blank text is valid and yields null; other text must pass TryParseDecimal.
        /// </summary>
        private static bool TryParseNullableDecimal(string text, out decimal? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text)) return true;
            if (!TryParseDecimal(text, out var parsed)) return false;
            value = parsed;
            return true;
        }

        /// <summary>
        /// Blank text is valid and yields null; other text must be a whole number in the current
        /// culture, and decimals fail.
        /// </summary>
        private static bool TryParseNullableInt(string text, out int? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(text)) return true;
            if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var parsed)) return false;
            value = parsed;
            return true;
        }

        /// <summary>
        /// Formats with the "RD$" prefix and two decimals using the current culture's separators.
        /// </summary>
        private static string Money(decimal amount) => $"RD$ {amount:N2}";

        /// <summary>
        /// Adds the exception message and, if present, the message of one inner exception to the
        /// friendly text; deeper inner exceptions are not shown.
        /// </summary>
        private static void ShowError(string message, Exception ex)
        {
            ModernMessageBox.Show(
                message + "\n\n" + ex.Message + (ex.InnerException is null ? string.Empty : "\n\n" + ex.InnerException.Message),
                "GARVERIA", icon: MessageBoxImage.Error);
        }
    }
}
