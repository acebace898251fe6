/*
 * Factory methods set the fields for each case: Ok leaves Error null and Code at its default of 0.
 */
namespace MivaTo.Agent;

public record FileHandlerResult(bool Success, string? FilePath, string? ServerFilePath, string? Error, int Code=0)
{
    public static FileHandlerResult Ok(string filePath, string? serverFilePath = null) =>
        new(true, filePath, serverFilePath, null);

    /// <summary>
    /// The errorCode is stored as given, even 0.
    /// </summary>
    public static FileHandlerResult Fail(string error, int errorCode) =>
        new(false, null, null, error, errorCode);
}
