/*
 * Checks the licensing and authentication services against a fresh SQLite database for each test,
 * built by TestDb, which also points the local license state store at a temp folder. The license
 * tests call LicenseService.GetStatusAsync and ActivateAsync. Between calls they change the
 * database row, the license-state.json file or the recorded last run time, and check how the
 * status responds. The central client test checks that CentralLicenseClient denies, without
 * throwing, when no server answers. The authentication tests use AuthService to create the first
 * administrator, log in and replace a legacy password, often through a second context so results
 * are read back from the database.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Security.Licensing;
using GarveRia.Security.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace GarveRia.Tests;

public class SecurityTests
{
    /// <summary>
    /// Meets the rules checked in the administrator test: fifteen characters mixing letters and
    /// digits.
    /// </summary>
    private const string Password = "ClaveSegura2024";

    /// <summary>
    /// Builds a configuration holding only CentralLicensing:BaseUrl; the empty default leaves
    /// central licensing unconfigured, as the central client test asserts.
    /// </summary>
    private static IConfiguration Settings(string baseUrl = "") => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["CentralLicensing:BaseUrl"] = baseUrl })
        .Build();

    // As App registers them; the state store reads GARVERIA_LOCALAPPDATA, set by TestDb.
    private static LicenseService Licenses(AppDbContext context) =>
        new(context, new MachineCodeService(), new LocalLicenseStateStore(), Settings());

    /// <summary>
    /// Where LocalLicenseStateStore keeps its file under the test root; tests read, rewrite or
    /// delete it to simulate local changes.
    /// </summary>
    private static string StatePath(TestDb db) =>
        Path.Combine(db.Root, "RENTATRO", "GARVERIA", "Security", "license-state.json");

    [Fact]
    public async Task Trial_FreshRunsSevenDays_PastExpiryAsksForActivation_DeletedStateDoesNotRenewIt()
    {
        using var db = await TestDb.CreateAsync();
        await using (var context = db.NewContext())
        {
            // The first status call on a new database starts the trial, stores a row bound to this
            // machine's code and writes the local state file.
            var status = await Licenses(context).GetStatusAsync();
            Assert.True(status.IsValid);
            Assert.False(status.RequiresActivation);
            Assert.Equal("Demo", status.LicenseType);
            Assert.Equal(7, status.DaysRemaining);
            Assert.Equal(new MachineCodeService().GetMachineCode(), (await context.LicenciasSistema.SingleAsync()).EquipoId);
        }

        await using (var context = db.NewContext())
        {
            var row = await context.LicenciasSistema.SingleAsync();
            // Back-dating installation by eight days and expiry by one puts the trial past its
            // end.
            row.FechaInstalacion = DateTime.Today.AddDays(-8);
            row.FechaExpiracion = DateTime.Today.AddDays(-1);
            await context.SaveChangesAsync();
        }

        // Removing the local state must not restart the trial: the expired row in the database
        // still decides the status.
        File.Delete(StatePath(db));
        await using (var context = db.NewContext())
        {
            var status = await Licenses(context).GetStatusAsync();
            Assert.False(status.IsValid);
            Assert.True(status.IsExpired);
            Assert.True(status.RequiresActivation);
            Assert.Equal("Prueba vencida", status.StatusText);
            // An expiry one day past reports zero days left rather than a negative count.
            Assert.Equal(0, status.DaysRemaining);
        }
    }

    [Fact]
    public async Task Trial_TamperedStateFileOrClockMovedBack_IsRefused()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var licenses = Licenses(context);
        Assert.True((await licenses.GetStatusAsync()).IsValid);

        // Pushing the trial start forward in the file breaks its integrity hash.
        var original = File.ReadAllText(StatePath(db));
        var state = JsonNode.Parse(original)!;
        state["TrialStartedUtc"] = DateTime.UtcNow.AddDays(30).ToString("O");
        File.WriteAllText(StatePath(db), state.ToJsonString());
        var tampered = await licenses.GetStatusAsync();
        Assert.False(tampered.IsValid);
        Assert.True(tampered.RequiresActivation);
        Assert.Equal("El estado local de licencia está dañado o fue modificado.", tampered.StatusText);

        // Putting back the exact original bytes makes the status valid again, so the refusal came
        // from the edited content and leaves no lasting mark.
        File.WriteAllText(StatePath(db), original);
        Assert.True((await licenses.GetStatusAsync()).IsValid);

        // The program last ran a day ahead of the clock it sees now.
        var store = new LocalLicenseStateStore();
        var saved = store.LoadOrCreate(licenses.GetMachineCode(), null, out var trusted);
        Assert.True(trusted);
        // Loading with the same machine code reports the restored file as trusted; Touch then
        // records a last run one day in the future, so the next check sees the clock as having
        // gone back.
        Assert.True(store.Touch(saved, DateTime.UtcNow.AddDays(1)));
        var rolledBack = await licenses.GetStatusAsync();
        Assert.False(rolledBack.IsValid);
        Assert.Equal("Se detectó un retroceso no permitido en la fecha u hora del equipo.", rolledBack.StatusText);
    }

    [Fact]
    public async Task Activate_RefusesEmptyMalformedAndMadeUpSerials_TrialStays()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var licenses = Licenses(context);

        // None of these is authentic: the V5 tag and the V6 signature are zeros.
        var v5 = "unc-p1-" + new string('o', 24) + "-" + new string('o', 23);
        var v6 = "UNC-P1-V6-0R1G640005PG000000000000SBZ00081-" + new string('0', 106);
        (string Serial, string Message)[] cases =
        [
            ("", "Formato de serial no reconocido. Utilice un serial UNC generado por WELNETIX BIOS License Manager."),
            ("UNC-P1-UUUU-UUUU", "El serial contiene un carácter no válido: 'U'."),
            (v5, "La licencia V5 no es auténtica o fue modificada."),
            (v6, "La licencia V6 no es auténtica o fue modificada.")
        ];
        // Each serial must fail with its exact message: an empty string, a disallowed character,
        // then well-formed V5 and V6 serials whose authenticity check fails.
        foreach (var (serial, message) in cases)
        {
            var result = await licenses.ActivateAsync(serial);
            Assert.False(result.Success);
            Assert.Equal(message, result.Message);
        }

        // After every failed activation the trial stays valid and no serial has been stored on the
        // license row.
        var status = await licenses.GetStatusAsync();
        Assert.True(status.IsValid);
        Assert.Equal("Demo", status.LicenseType);
        Assert.Equal(string.Empty, (await context.LicenciasSistema.SingleAsync()).Serial);
    }

    [Fact]
    public async Task CentralClient_OffUntilConfigured_UnreachableServerDeniesWithoutThrowing()
    {
        // With an empty BaseUrl the bound options, or the defaults when the section doesn't bind,
        // are not configured.
        Assert.False((Settings().GetSection("CentralLicensing").Get<CentralLicenseOptions>() ?? new()).IsConfigured);

        // Binding port zero and stopping again gives a loopback port that nothing is listening on
        // once the listener stops, so the client's connection attempt fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var options = Settings($"https://127.0.0.1:{port}/licencias").GetSection("CentralLicensing").Get<CentralLicenseOptions>()!;
        Assert.True(options.IsConfigured);
        // The request to an unreachable server must produce a denied decision with an explanatory
        // message instead of an exception.
        var decision = await new CentralLicenseClient(options).ValidateAsync(
            new CentralLicenseStatusRequest("GARVERIA", new string('A', 64), "CAFE0001", "0123456789ABCDEF0123"));
        Assert.False(decision.Allowed);
        Assert.StartsWith("No se pudo verificar la licencia con el servidor central", decision.Message);
    }

    [Fact]
    public async Task InitialAdministrator_ValidatesInput_IsCreatedOnce()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var auth = new AuthService(context);
        Assert.False(await auth.HasUsersAsync());

        (string Name, string Login, string Password, string Message)[] bad =
        [
            ("   ", "admin", Password, "Debe ingresar el nombre completo del administrador."),
            ("Ana Peña", "  ", Password, "Debe ingresar un nombre de usuario."),
            ("Ana Peña", "ana", Password, "El nombre de usuario debe tener al menos 4 caracteres."),
            ("Ana Peña", "admin", "Corta123", "La contraseña debe tener al menos 10 caracteres."),
            ("Ana Peña", "admin", "SoloLetrasSinCifras", "La contraseña debe combinar letras y números.")
        ];
        // Each bad input is refused with its own message and creates nothing: blank name, blank
        // login, a three-letter login, eight characters of password, then letters without digits.
        foreach (var (name, login, password, message) in bad)
        {
            var refused = await auth.CreateInitialAdministratorAsync(name, login, password);
            Assert.False(refused.Success);
            Assert.Equal(message, refused.Message);
        }
        Assert.False(await auth.HasUsersAsync());

        // Spaces around the name and login are trimmed before they are saved and returned.
        var created = await auth.CreateInitialAdministratorAsync(" Ana Peña ", " admin ", Password);
        Assert.True(created.Success);
        Assert.NotNull(created.UserId);
        Assert.Equal(("admin", "Ana Peña"), (created.UserName, created.FullName));
        Assert.True(await auth.HasUsersAsync());

        await using var other = db.NewContext();
        // A separate context and a new service still refuse, so the create-once rule depends on
        // the stored users, not on state held by one AuthService.
        var second = await new AuthService(other).CreateInitialAdministratorAsync("Otro", "otro", Password);
        Assert.False(second.Success);
        Assert.Equal("La cuenta administradora inicial ya fue creada.", second.Message);
        Assert.Equal(1, await context.Usuarios.CountAsync());
    }

    [Fact]
    public async Task Login_AcceptsRightPasswordAnyCaseWithEnye_RefusesWrongOrInactiveAlike_StampsLastAccess()
    {
        using var db = await TestDb.CreateAsync();
        await using (var context = db.NewContext())
            Assert.True((await new AuthService(context).CreateInitialAdministratorAsync("Ana Peña", "peña", Password)).Success);

        await using (var context = db.NewContext())
        {
            // The login name matches despite upper case, surrounding spaces and the ñ character.
            var result = await new AuthService(context).LoginAsync(" PEÑA ", Password);
            Assert.True(result.Success, result.Message);
            Assert.NotNull(result.UserId);
            Assert.Equal(("peña", "Ana Peña"), (result.UserName, result.FullName));
        }

        await using (var context = db.NewContext())
        {
            var user = await context.Usuarios.SingleAsync();
            // Read through a new context, UltimoAcceso shows the successful login saved its
            // timestamp.
            Assert.NotNull(user.UltimoAcceso);

            var auth = new AuthService(context);
            var wrong = await auth.LoginAsync("peña", "OtraClave2024");
            Assert.False(wrong.Success);
            Assert.Equal("Usuario o contraseña incorrectos.", wrong.Message);

            user.Activo = false;
            await context.SaveChangesAsync();
            // A deactivated account with the right password gets the same message as a wrong
            // password, so the two cases can't be told apart.
            var inactive = await auth.LoginAsync("peña", Password);
            Assert.False(inactive.Success);
            Assert.Equal(wrong.Message, inactive.Message);
        }
    }

    [Fact]
    public async Task LegacyTemporaryPassword_IsFound_MustBeReplacedWithTenCharacters_ThenIsGone()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        // Only the second user's hash comes from the short password that
        // GetLegacyDefaultUserNameAsync looks for; the first user has an ordinary password.
        context.Usuarios.AddRange(
            new Usuario { NombreCompleto = "Otra", UsuarioLogin = "otra", PasswordHash = BCrypt.Net.BCrypt.HashPassword(Password) },
            new Usuario { NombreCompleto = "José Muñoz", UsuarioLogin = "Muñoz", PasswordHash = BCrypt.Net.BCrypt.HashPassword("123456") });
        await context.SaveChangesAsync();

        var auth = new AuthService(context);
        Assert.Equal("Muñoz", await auth.GetLegacyDefaultUserNameAsync());

        // A nine-character replacement throws and leaves the legacy password in place, so the user
        // is still reported.
        var tooShort = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.ChangePasswordAsync("Muñoz", "Nueva1234"));
        Assert.Equal("La contraseña debe tener al menos 10 caracteres.", tooShort.Message);
        Assert.Equal("Muñoz", await auth.GetLegacyDefaultUserNameAsync());

        await auth.ChangePasswordAsync("Muñoz", "NuevaClave2024");
        Assert.Null(await auth.GetLegacyDefaultUserNameAsync());
        await using var other = db.NewContext();
        // Logging in from a new context with the name in another case confirms the new hash was
        // saved.
        Assert.True((await new AuthService(other).LoginAsync("MUÑOZ", "NuevaClave2024")).Success);
    }
}
