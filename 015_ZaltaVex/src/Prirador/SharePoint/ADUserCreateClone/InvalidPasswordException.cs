using System;

namespace Prirador.SharePoint.ADUserCreateClone
{
    /// <summary>
    /// Thrown for a password that fails validation, so callers can catch it apart from other
    /// errors.
    /// </summary>
    public class InvalidPasswordException : Exception
    {
        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public InvalidPasswordException() { }

        /// <summary>
        /// Создает экземпляр класса с указанием параметров исключений.
        /// </summary>
        /// <param name="message">Сообщение об ошибке</param>
        public InvalidPasswordException(string message) : base(message) { }

        /// <summary>
        /// Создает экземпляр класса с указанием параметров исключений.
        /// </summary>
        /// <param name="message">Сообщение об ошибке</param>
        /// <param name="inner">Внутреннее исключение</param>
        public InvalidPasswordException(string message, Exception inner) : base(message, inner) { }

    }
}
