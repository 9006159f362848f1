/// <summary>
/// Pairs a Status with any object; a default instance has Status.Unknown and a null Value.
/// </summary>
internal struct StateBox
{
    public Status State;
    public object Value;
}
