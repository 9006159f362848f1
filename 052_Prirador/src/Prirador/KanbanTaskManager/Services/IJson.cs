using System;

namespace Prirador.KanbanTaskManager.Services
{
    /// <summary>
    /// Common contract for anything the services send back as a JSON string.
    /// </summary>
    public interface IJson
    {
        #region Method

        /// <summary>
        /// Convert data collection to json string.
        /// </summary>
        /// <returns>Contain data collection json string.</returns>
        string ToJson();
        #endregion
    }
}
