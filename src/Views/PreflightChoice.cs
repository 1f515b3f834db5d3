namespace MiveVik.Views;

/// <summary>
/// The user's answer to the pre-flight warning; closing the dialog leaves Cancel.
/// </summary>
public enum PreflightChoice
{
    Cancel,
    ContinueAnyway,
    AutoDisable
}
