/*
 * A base for types built on one element type: name and assembly members pass through to the
 * wrapped element, and subclasses add their own suffixes.
 */
using System;

internal abstract class TypeWrapper : ff {
    private ff element;
    public ff Element {
        get {
            return element;
        }
    }
    public override string FullName {
        get {
            return element.FullName;
        }
        set {
            // Renaming is refused; subclasses that override only the getter still inherit this
            // throwing setter.
            throw new System.NotSupportedException();
        }
    }
    public override string AssemblyQualifiedName {
        get {
            return element.AssemblyQualifiedName;
        }
    }
    public override TypeName AssemblyName {
        get {
            return element.AssemblyName;
        }
        set {
            // Writes through to the element, so the element and every wrapper around it see the
            // change.
            element.AssemblyName = value;
        }
    }
    internal TypeWrapper(ff element) : base(string.Empty) {
        this.element = element;
    }
}
internal class TypeName {
    private string value;
    public string Value {
        get {
            return value;
        }
        set {
            this.value = value;
        }
    }
    public TypeName(string value) {
        this.value = value;
    }
}
