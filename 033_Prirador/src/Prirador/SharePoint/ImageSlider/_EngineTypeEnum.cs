/*
 * Slider engine choices, each with a Description label for display; NivoSliderStyle is labelled
 * Default and is the zero value.
 */
using System.ComponentModel;

namespace Prirador.SharePoint.ImageSlider
{
    public enum EngineTypeEnum
    {
        [Description("Default")]
        NivoSliderStyle,
        [Description("Yahoo style")]
        YahooStyle,
        [Description("Carousel style")]
        CarouselStyle,
        [Description("Hover Slide Effect Style")]
        HoverSlideEffectStyle
    }
}
