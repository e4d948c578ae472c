namespace MesoXPO.Models.Enums
{
    /// <summary>
    /// The kind of WinLine web service template (the "type" parameter of ewlservice/import and export).
    /// </summary>
    public enum CWLTemplateTypeEnumeration
    {
        /// <summary>A static template, the kind used for imports.</summary>
        Static = 0
    }
}
