using System;

/// <summary>
/// 	Information of dynamic method.
/// </summary>
internal sealed class DynamicMethodInfo : MethodRecord
{

    /// <summary>
    /// 	Flags of dynamic method.
    /// </summary>
    public int MethodFlags;

    public aj[] Strings;

    /// <summary>
    /// 	Member of dynamic method.
    /// </summary>
    public ah[] Members;

    /// <summary>
    /// 	Size of stack frame used in dynamic method.
    /// </summary>
    public int StackSize;

    public long FirstTick;

    /// <summary>
    /// 	Generated dynamic method.
    /// </summary>
    public object GeneratedMethod;

    /// <summary>
    /// 	Name reference map.
    /// </summary>
    internal ad ReferenceMap;

    /// <summary>
    /// Bit 5 (32) of MethodFlags, cleared with mask -33.
    /// </summary>
    public bool IsDelegateExtension {
        get {
            return (this.MethodFlags & 32) == 32;
        }
        set {
            if (value) {
                this.MethodFlags |= 32;
                return;
            }
            this.MethodFlags = this.MethodFlags & -33;
        }
    }

    /// <summary>
    /// Bit 6 (64) of MethodFlags, cleared with mask -65.
    /// </summary>
    public bool IsOwnerExtension {
        get {
            return (this.MethodFlags & 64) == 64;
        }
        set {
            if (value) {
                this.MethodFlags |= 64;
                return;
            }
            this.MethodFlags = this.MethodFlags & -65;
        }
    }

    /// <summary>
    /// 	Gets or sets a value indicating whether the method delegate is created without a target.
    /// </summary>
    public bool BindWithoutTarget {
        // Bit 4 (16). When set, MethodResolver binds once and ignores the target.
        get {
            return (this.MethodFlags & 16) == 16;
        }
        set {
            if (value) {
                this.MethodFlags |= 16;
                return;
            }
            this.MethodFlags = this.MethodFlags & -17;
        }
    }

    /// <summary>
    /// 	Gets or sets a value indicating whether the resolved method is kept in the cache.
    /// </summary>
    public bool IsCached {
        // Bit 7 (128). When clear, CreateResolver does not store the resolver.
        get {
            return (this.MethodFlags & 128) == 128;
        }
        set {
            if (value) {
                this.MethodFlags |= 128;
                return;
            }
            this.MethodFlags = this.MethodFlags & -129;
        }
    }

    public DynamicMethodInfo(string location) : base(location)
    {
        // The stack size defaults to 8 until the record sets another value.
        this.StackSize = 8;
    }
}
