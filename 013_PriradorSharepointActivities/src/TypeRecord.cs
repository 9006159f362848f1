/*
 * A plain holder of public fields, with no logic of its own.
 */
using System;

internal class TypeRecord {
    public int Index;
    public int Length;
    public int Rank;
    public int Flags;
    public int Reserved;
    public ff ElementType;
    public int Attributes;
}
