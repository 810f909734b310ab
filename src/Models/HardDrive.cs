namespace ObdeDex.Models
{
    /// <summary>
    /// Hard drive
    /// </summary>
    public class HardDrive
    {
        /// <summary>
        /// Model / Имя
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Type / Тип
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// SerialNo / Серийный номер
        /// </summary>
        public string SerialNo { get; set; }

        /// <summary>
        /// Empty instance
        /// </summary>
        public HardDrive()
        {
            // All three stay null until set. Readers should expect null rather than empty strings.
            SerialNo = null;
            Type = null;
            Model = null;
        }
    }
}
