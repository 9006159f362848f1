using Microsoft.SharePoint.Administration;

namespace Prirador.CA.WLM.Model
{
    /// <summary>
    /// Red is 0, Yellow 1 and Green 2, so an unset StatusBarColor defaults to Red.
    /// </summary>
    public enum StatusBarColor
    {
        Red,
        Yellow,
        Green
    }

    /// <summary>
    /// PriradorOne is 0 and Regular is 1, so an unset ProcessType is PriradorOne.
    /// </summary>
    internal enum ProcessType
    {
        PriradorOne,
        Regular
    }

}
