/*
 * Capture states: idle, in progress, or one of three outcomes.
 */
namespace MiveVik.Services;

public enum CaptureState
{
    Idle,
    Capturing,
    Success,
    Warning,
    Error
}
