/*
 * Hover-slide transition directions, a fade variant of each, and random; Serializable, so the
 * values can be serialized.
 */
using System;

namespace Prirador.SharePoint.ImageSlider.HoverSlideEffect
{
     [Serializable]
    public enum HoverSlideTransitionTypeEnum
    {
         random,
         right,
         left,
         top,
         bottom,
         rightFade,
         leftFade,
         topFade,
         bottomFade,

    }
}
