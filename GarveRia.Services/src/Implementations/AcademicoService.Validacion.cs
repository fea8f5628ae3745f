/*
 * Validates and normalizes data for the academic service. It canonicalizes academic states and
 * codes, checks password strength and splits prerequisite text into distinct codes. It also
 * recomputes a career's credit total and detects whether a new prerequisite would close a cycle.
 * Bad input throws InvalidOperationException with a user-facing message. Only
 * RecalcularCreditosCarreraAsync uses the database, and its SaveChangesAsync also saves any other
 * pending tracked edits.
 */
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using ClosedXML.Excel;
using UglyToad.PdfPig;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Net.Mail;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarveRia.Services.Implementations;

public partial class AcademicoService : IAcademicoService
{
    private static string NormalizarEstadoAcademico(string estadoAcademico)
    {
        string value = estadoAcademico?.Trim() ?? string.Empty;
        // Returns the canonical spelling from the list, so " graduado " becomes "Graduado"; null
        // or unmatched text throws.
        return new[] { "Activo", "Inactivo", "Graduado", "Suspendido" }
            .FirstOrDefault(x => x.Equals(value, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("El estado académico seleccionado no es válido.");
    }

    private static void ValidateUserPassword(string password, bool required)
    {
        // An empty password passes only when required is false, and then no other check runs.
        if (string.IsNullOrEmpty(password))
        {
            if (required) throw new InvalidOperationException("Los usuarios nuevos requieren una contraseña.");
            return;
        }

        if (password.Length < 10)
            throw new InvalidOperationException("La contraseña debe tener al menos 10 caracteres.");
        // For example, "abcdefghij" meets the length rule but fails here because it has no digit.
        if (!password.Any(char.IsLetter) || !password.Any(char.IsDigit))
            throw new InvalidOperationException("La contraseña debe combinar letras y números.");
        if (password == "123456")
            throw new InvalidOperationException("No puede utilizarse la contraseña temporal heredada.");
    }

    private static List<string> ParsePrerequisiteCodes(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return [];

        string normalized = value.Trim().ToUpperInvariant();
        // These placeholder words mean "no prerequisites" and yield an empty list rather than a
        // code.
        if (normalized is "N/A" or "NA" or "NINGUNO" or "NINGUNA" or "NO APLICA" or "-")
            return [];

        // Hyphen is not a separator, so "mat101; Fis-2 + MAT101" becomes ["MAT101", "FIS-2"].
        return normalized
            .Split(new[] { ',', ';', '+', '/', '|', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private async Task RecalcularCreditosCarreraAsync(int carreraId)
    {
        var carrera = await _context.Carreras.FirstOrDefaultAsync(x => x.CarreraId == carreraId);
        if (carrera is null) return;

        // The nullable cast makes an empty sum come back as null, which becomes 0 instead of
        // throwing.
        carrera.TotalCreditos = await _context.Materias
            .Where(x => x.CarreraId == carreraId && x.Activa)
            .SumAsync(x => (int?)x.Creditos) ?? 0;

        await _context.SaveChangesAsync();
    }
    private static string NormalizeAcademicCode(string? value, string requiredMessage)
    {
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalized)) throw new InvalidOperationException(requiredMessage);
        if (normalized.Length < 2 || normalized.Length > 30) throw new InvalidOperationException("El código académico debe contener entre 2 y 30 caracteres.");
        // The first character must be a letter or digit, so "A-1" passes while "-A1", "MAT 101"
        // and accented letters fail.
        if (!Regex.IsMatch(normalized, @"^[A-Z0-9][A-Z0-9._-]*$")) throw new InvalidOperationException("El código académico solo puede contener letras, números, punto, guion y guion bajo.");
        return normalized;
    }

    private static bool CreatesPrerequisiteCycle(int materiaId, int prerequisiteId, IReadOnlyCollection<MateriaPrerrequisito> relations)
    {
        // Maps each subject to its prerequisites, dropping materiaId's stored edges so that only
        // the candidate edge is tested for it.
        var graph = relations.Where(x => x.MateriaId != materiaId).GroupBy(x => x.MateriaId).ToDictionary(x => x.Key, x => x.Select(r => r.PrerrequisitoMateriaId).Distinct().ToList());
        if (!graph.TryGetValue(materiaId, out var targets)) { targets = []; graph[materiaId] = targets; }
        targets.Add(prerequisiteId);
        var stack = new Stack<int>();
        var visited = new HashSet<int>();
        // Depth-first walk from the new prerequisite. For example, if B already requires A, adding
        // "A requires B" starts at B, reaches A and reports a cycle.
        stack.Push(prerequisiteId);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (current == materiaId) return true;
            // The visited set stops repeated expansion on shared paths, and subjects without
            // prerequisites are leaves.
            if (!visited.Add(current) || !graph.TryGetValue(current, out var next)) continue;
            foreach (var item in next) stack.Push(item);
        }
        return false;
    }
}
