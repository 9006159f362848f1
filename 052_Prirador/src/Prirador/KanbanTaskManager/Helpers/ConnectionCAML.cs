using System.Collections.Generic;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Model.Dto;

namespace Prirador.KanbanTaskManager.Helpers
{
    /// <summary>The CAML filter for values a connected web part sends: each field equals its value, all joined by And.</summary>
    internal class ConnectionCAML
    {
        private string clause = string.Empty;

        internal void CreateConnectionCAML(Dictionary<FieldInfo, string> values)
        {
            foreach (var pair in values)
            {
                var condition = CAML.Eq(CAML.FieldValue(pair.Key.InternalName, pair.Key.Type, pair.Value));
                clause = clause.Length == 0 ? condition : CAML.And(clause, condition);
            }
        }

        internal string BuildConnectionCAML()
        {
            return SerializeHelper.JSSerialize(new ConnectionFilter { connectionClause = clause });
        }
    }
}
