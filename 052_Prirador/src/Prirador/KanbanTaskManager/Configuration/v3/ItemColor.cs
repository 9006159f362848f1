using System;
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Configuration.v3
{
    [Serializable, DataContract]
    public class ItemColor
    {
        /// <summary>
        /// Gets or sets border color.
        /// </summary>
        [DataMember(Name = "borderColor")]
        public string borderColor { get; set; }

        /// <summary>
        /// Gets or sets the color for background.
        /// </summary>
        [DataMember(Name = "bodyColor")]
        public string bodyColor { get; set; }

        /// <summary>
        /// Gets or sets the color for font.
        /// </summary>
        [DataMember(Name = "fontColor")]
        public string fontColor { get; set; }

        /// <summary>
        /// Returns a new instance on each call, so callers can change it without affecting others.
        /// </summary>
        internal static ItemColor Default
        {
            get
            {
                return new ItemColor()
                {
                    bodyColor = "#d6ecf2",
                    borderColor = "#009ccc",
                    fontColor = "#000"
                };
            }
        }
    }
}
