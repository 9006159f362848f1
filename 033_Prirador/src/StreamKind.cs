/// <summary>
/// Names input and output kinds, numbered from 1, so zero names neither.
/// </summary>
internal enum StreamKind
{
    Input = 1,
    Output,
}
