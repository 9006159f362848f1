/// <summary>
/// Two wrappers that name a type by adding "*" (pointer) or "&amp;" (by-ref) after its element's
/// full name, each with a fixed Precedence.
/// </summary>
internal sealed class PointerType : TypeWrapper {
    public PointerType(ff element) : base(element) {
    }
    public override int Precedence {
        get {
            return 2;
        }
    }
    public override string FullName {
        get {
            return base.FullName + "*";
        }
    }
    public override string AssemblyQualifiedName {
        get {
            // Uses the element's full name and its assembly name: element "N.T" in assembly "A"
            // gives "N.T*, A".
            return base.FullName + "*, " + AssemblyName.Value;
        }
    }
}
internal sealed class ByRefType : TypeWrapper {
    public ByRefType(ff element) : base(element) {
    }
    public override int Precedence {
        get {
            return 4;
        }
    }
    public override string FullName {
        get {
            return base.FullName + "&";
        }
    }
    public override string AssemblyQualifiedName {
        get {
            return base.FullName + "&, " + AssemblyName.Value;
        }
    }
}
