/*
 * Two-state switch for whether tone mapping is turned off or on.
 */
namespace FluxJpeg.Core.Decoder
{
    internal enum ToneMappingMethod
    {
        Disabled,
        Enabled
    }
}
