namespace ObdeDex.Enums
{
    /// <summary>
    /// Статус лицензии
    /// </summary>
    public enum SubscribeStatus
    {
        /// <summary>Ключ выдан не для текущего кода регистрации</summary>
        Invalid = 0,

        /// <summary>Срок действия еще не начался</summary>
        NotYetStarted,

        /// <summary>Лицензия действует</summary>
        Active,

        /// <summary>Срок действия истек</summary>
        HasExpired
    }
}
