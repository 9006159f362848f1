/// <summary>
/// Carries a network message command and its entry kind to event handlers; both values can be set
/// later, and the parameterless constructor leaves them at their defaults.
/// </summary>
internal class MessageEventArgs : System.EventArgs
{
    private ZaltaVex.Licensing.v3.NetworkMessageCommand _body;
    private EntryKind _kind;
    public MessageEventArgs() { }
    public MessageEventArgs(ZaltaVex.Licensing.v3.NetworkMessageCommand body, EntryKind kind)
    {
        _body = body;
        _kind = kind;
    }
    public ZaltaVex.Licensing.v3.NetworkMessageCommand Body { get { return _body; } set { _body = value; } }
    public EntryKind Kind { get { return _kind; } set { _kind = value; } }
}
