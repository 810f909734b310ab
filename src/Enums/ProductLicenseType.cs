namespace ObdeDex.Enums
{
    /// <summary>
    /// Продукт, для которого выдана лицензия
    /// </summary>
    public enum ProductLicenseType
    {
        /// <summary>Все продукты: рабочие места, которые может занять любой продукт</summary>
        All,

        /// <summary>Плагины для AutoCAD</summary>
        AutoCAD,

        /// <summary>Плагины для Revit</summary>
        Revit
    }
}
