/*
 * Holds one log line for display: a timestamp, the same timestamp as text in the current culture,
 * the message text, and a brush chosen from the stored LogColor.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using ObdeDex.Enums;

namespace ObdeDex.Models
{
    /// <summary>
    /// Лог
    /// </summary>
    public class LogItem
    {
        /// <summary>
        /// Kept as the enum value rather than a brush, so the brush is chosen again on each read of
        /// TextColor.
        /// </summary>
        private readonly LogColor _logColor;

        /// <summary>
        /// Инициализация класса <see cref="LogItem"/>
        /// </summary>
        /// <param name="time">Время</param>
        /// <param name="text">Текст</param>
        /// <param name="logColor">Цевт текста</param>
        public LogItem(DateTime time, string text, LogColor logColor)
        {
            _logColor = logColor;
            Time = time;
            Text = text;
        }

        /// <summary>
        /// Время
        /// </summary>
        public DateTime Time { get; }

        /// <summary>
        /// Строковое представление времени
        /// </summary>
        public string TimeString => Time.ToString(CultureInfo.CurrentCulture);

        /// <summary>
        /// Текст
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// Цвет текста
        /// </summary>
        public SolidColorBrush TextColor
        {
            get
            {
                // Green maps to DarkGreen, while Red and DarkRed stay two distinct brushes. The
                // returned brushes are the shared static instances from Brushes.
                switch (_logColor)
                {
                    case LogColor.Black:
                        return Brushes.Black;
                    case LogColor.Green:
                        return Brushes.DarkGreen;
                    case LogColor.DarkRed:
                        return Brushes.DarkRed;
                    case LogColor.Red:
                        return Brushes.Red;
                    // Any LogColor member not listed above makes the getter throw, so a binding
                    // that reads TextColor fails for it.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
    }
}
