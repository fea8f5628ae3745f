/*
 * Carries an activation outcome; ExpirationDate stays null unless supplied.
 */
namespace GarveRia.Security.Models;

public sealed record ActivationResult(bool Success, string Message, DateTime? ExpirationDate = null);
