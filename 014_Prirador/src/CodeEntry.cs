/// <summary>
/// Pairs a symbol with its code length; the inflater fills only Length before passing an array on.
/// </summary>
internal struct CodeEntry
{
    public int Symbol;
    public int Length;
}
