/*
 * Field kinds valued 0, 1, 2, 4, 5 and 16, with Header and Custom set explicitly.
 */
namespace ZaltaVex.Licensing.v3
{
    internal enum CustomFieldType
    {
        Text,
        MultiLine,
        Checkbox,
        Header = 4,
        Password,
        Custom = 16
    }
}
