/*
 * Outcome of a registration: success with a detail, or failure with an error message.
 */
namespace MivaTo.Agent;

public record RegistrationResult(bool Success, string? Detail, string? Error)
{
    public static RegistrationResult Ok(string detail) => new(true, detail, null);
    public static RegistrationResult Fail(string error) => new(false, null, error);
}
