namespace ObdeDex.Enums
{
    /// <summary>
    /// Тип компонента на сервере обновлений
    /// </summary>
    public enum ComponentType
    {
        /// <summary>Локальный сервер лицензий</summary>
        LicenseServer
    }
}
