namespace MiveVik.Models;

/// <summary>
/// A saved file name template with the name fields it fills.
/// </summary>
public class NamingPreset
{
    private static readonly Guid DefaultId = new("6c1f1a52-3f0e-4b8e-9a57-2d7c0b6e4f10");

    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Template { get; set; } = "";
    public string Show { get; set; } = "";
    public string Idt { get; set; } = "";
    public string Odt { get; set; } = "";
    public string Note { get; set; } = "";

    /// <summary>
    /// A new object on each read, because presets in the settings are edited in place.
    /// </summary>
    public static NamingPreset Default => new()
    {
        Id = DefaultId,
        Name = "Default",
        Template = "{show}_{idt}_{odt}_{note}_{version}"
    };
}
