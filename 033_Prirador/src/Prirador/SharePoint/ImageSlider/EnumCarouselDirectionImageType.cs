/*
 * Three image styles for carousel direction controls; Circle is 0.
 */
namespace Prirador.SharePoint.ImageSlider
{
    internal enum EnumCarouselDirectionImageType
    {
        Circle, Arrow,BigArrow
    }
}
