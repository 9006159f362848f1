/// <summary>
/// Keeps a bit field with three entry groups and a main entry; the two boolean properties map bits
/// 1 and 2 of RecordFlags, and clearing one masks out only that bit, so bits used by
/// DynamicMethodInfo survive.
/// </summary>
internal class MethodRecord : ai
{

    public int RecordFlags;

    public aj[] PrimaryEntries;

    public aj[] SecondaryEntries;

    public aj MainEntry;

    public bool HasFirstFlag {
        get {
            return (this.RecordFlags & 1) == 1;
        }
        set {
            if (value)
            {
                this.RecordFlags |= 1;
                return;
            }
            this.RecordFlags = this.RecordFlags & -2;
        }
    }

    public bool HasSecondFlag {
        get {
            return (this.RecordFlags & 2) == 2;
        }
        set {
            if (value)
            {
                this.RecordFlags |= 2;
                return;
            }
            this.RecordFlags = this.RecordFlags & -3;
        }
    }

    public MethodRecord(string location) : base(location)
    {
    }

}
