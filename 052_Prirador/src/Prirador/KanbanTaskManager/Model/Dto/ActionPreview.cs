/*
 * Request for previewing an action: the source lists, the action definition, an index and the
 * board configuration.
 */
using System.Collections.Generic;
using Prirador.KanbanTaskManager.Configuration.v3;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    public class ActionPreview
    {
        public List<SourceListData> lists { get; set; }
        public ActionDefinition action { get; set; }
        public int dataIndx { get; set; }
        public BoardConfig config { get; set; }
    }
}
