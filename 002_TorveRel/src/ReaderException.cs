using System;
using System.Resources;

namespace TorveRel
{
    /// <summary>
    /// Исключения взаимодействия программного обеспечения и считывателя
    /// </summary>
    public class ReaderException : Exception
    {
        /// <summary>
        /// Error code that tells which step failed, so callers do not depend on the localized
        /// message text.
        /// </summary>
        public ReaderErrors Error { get; private set; }

        /// <summary>
        /// Конструктор класса ReaderException
        /// </summary>
        /// <param name="error"> Код причины ошибки</param>
        public ReaderException(ReaderErrors error) : base(Properties.Resources.ResourceManager.GetString(error.ToString()))
        {
            Error = error;
        }

        public ReaderException(ReaderErrors error, string message) : base(message)
        {
            Error = error;
        }
    }
}
