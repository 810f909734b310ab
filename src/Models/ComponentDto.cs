using System;
using ObdeDex.Enums;

namespace ObdeDex.Models
{
    /// <summary>
    /// Компонент на сервере обновлений
    /// </summary>
    public class ComponentDto
    {
        /// <summary>
        /// Тип компонента
        /// </summary>
        public ComponentType ComponentType { get; set; }

        /// <summary>
        /// Последняя версия компонента
        /// </summary>
        public Version Version { get; set; }
    }
}
