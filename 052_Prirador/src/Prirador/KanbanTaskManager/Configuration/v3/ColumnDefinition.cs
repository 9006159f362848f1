/*
 * Serializable description of one board column: the choice value it represents, its relative
 * width, WIP limit settings, totals, a minimum task count and an item count. BuildColumnMatch
 * turns the column's Value into a CAML Eq clause on the given Choice field, after
 * Guard.ThrowIfNullOrEmpty checks that field name.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Helpers; 

namespace Prirador.KanbanTaskManager.Configuration.v3 {
   [Serializable]
   [System.Runtime.Serialization.DataContract]
   [System.Runtime.Serialization.KnownType(typeof(TotalDefinition))]
   [System.ServiceModel.ServiceKnownType(typeof(TotalDefinition))]
   public class ColumnDefinition {
      [System.Runtime.Serialization.DataMember(Name = "name")]
      public string Name { get; set; }

      [System.Runtime.Serialization.DataMember(Name = "itemCount")]
      public int ItemCount { get; set; }

      /// <summary>
      /// Nullable, unlike WipLimit, so an absent minimum stays distinct from zero.
      /// </summary>
      [System.Runtime.Serialization.DataMember(Name = "minTasksInColumn")]
      public int? MinTasksInColumn { get; set; }

      [System.Runtime.Serialization.DataMember(Name = "value")]
      public string Value { get; set; }

      [System.Runtime.Serialization.DataMember(Name = "wipLimit")]
      public int WipLimit { get; set; }

      [System.Runtime.Serialization.DataMember(Name = "isActiveWipLimit")]
      public bool IsActiveWipLimit { get; set; }

      [System.Runtime.Serialization.DataMember(Name = "totals")]
      public List<TotalDefinition> Totals { get; set; }

      /// <summary>
      /// Serialized under "widthPoints" although the property is named RelativeWidth.
      /// </summary>
      [System.Runtime.Serialization.DataMember(Name = "widthPoints")]
      public int RelativeWidth { get; set; }

      [System.Runtime.Serialization.DataMember(Name = "isPartOfRowTotal")]
      public bool IsPartOfRowTotal { get; set; }

      /// <summary>
      /// Produces Eq(FieldRef=columnFieldName, Choice, Value), the clause that selects items
      /// belonging to this column.
      /// </summary>
      internal string BuildColumnMatch(string columnFieldName) {
         Guard.ThrowIfNullOrEmpty(columnFieldName, "ColumnFieldName");
         return CAML.Eq(CAML.FieldValue(columnFieldName, "Choice", Value, ""));
      }

   }
}
