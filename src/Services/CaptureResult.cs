/*
 * Holds a success flag, a CaptureState and a message, each settable only during initialization.
 */
namespace MiveVik.Services;

public class CaptureResult
{
    public bool Success { get; init; }
    public CaptureState State { get; init; }
    public string Message { get; init; } = "";
}
