/*
 * Decimal places for number fields: each value equals its decimal count, and Automatic is -1.
 */
namespace Prirador.SharePoint.FileUploader.Controls
{
    public enum SPNumberFormatTypes
    {
        Automatic = -1,
        FiveDecimals = 5,
        FourDecimals = 4,
        NoDecimal = 0,
        OneDecimal = 1,
        ThreeDecimals = 3,
        TwoDecimals = 2
    }
}
