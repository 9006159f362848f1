/*
 * Attribute for classes and structs that carries a FieldInfo built from the name, internal name
 * and type passed to its constructor, readable and replaceable through Field.
 */
using System;
using Prirador.KanbanTaskManager.Entities;

namespace Prirador.KanbanTaskManager.WebPartConnection
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class FieldInfoAttribute : Attribute
    {
        private FieldInfo _field;
        public FieldInfo Field
        {
            get { return _field; }
            set { _field = value; }
        }

        public FieldInfoAttribute(string name, string internalName, string type)
        {
            Field = new FieldInfo(name, internalName, type);
        }
    }
}
