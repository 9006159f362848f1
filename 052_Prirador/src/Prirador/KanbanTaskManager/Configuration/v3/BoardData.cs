/*
 * Serializable wrapper whose only data member is one board configuration, for data-contract and
 * binary serialization.
 */
using System;
using System.Data.OleDb;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;

namespace Prirador.KanbanTaskManager.Configuration.v3
{
    [Serializable, DataContract, KnownType(typeof(BoardConfig))]
    public class BoardData
    {
        [DataMember]
        public BoardConfig configuration { get; set; }
    }
}
