/*
 * How images are sized in the slider; ReSize is 0.
 */
namespace Prirador.SharePoint.ImageSlider
{
    public enum ReSizeEnum
    {
        ReSize ,
        Crop ,
        Fit 
    }
}
