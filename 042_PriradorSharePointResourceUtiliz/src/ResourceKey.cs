/*
 * Holds eight string parts and an active flag that together form a slash-separated key, along with
 * a list of load-completed handlers kept with the key. BuildKey is the only place the parts are
 * combined. The properties are plain storage with no validation, so any value, including null, is
 * accepted.
 */
using System;
using System.Collections.Generic;

#pragma warning disable 1591
namespace Prirador.SharePoint.ResourceUtilizationView
{
    internal class ResourceKey
    {
        #region Members

        private string _keyPartOne;
        private string _keyPartTwo;
        private string _keyPartThree;
        private string _keyPartFour;
        private string _keyPartFive;
        private string _keyPartSix;
        private string _keyPartSeven;
        private string _keyPartEight;
        private bool _isActive;
        /// <summary>
        /// Created in the constructor and given a private setter, so it is never null on a
        /// constructed instance. Callers add handlers to the list itself rather than replacing it.
        /// </summary>
        private List<EventHandler<LoadCompletedEventArgs>> _changeHandlers;

        public string KeyPartOne
        {
            get { return _keyPartOne; }
            set { _keyPartOne = value; }
        }

        public string KeyPartTwo
        {
            get { return _keyPartTwo; }
            set { _keyPartTwo = value; }
        }

        public string KeyPartThree
        {
            get { return _keyPartThree; }
            set { _keyPartThree = value; }
        }

        public string KeyPartFour
        {
            get { return _keyPartFour; }
            set { _keyPartFour = value; }
        }

        public string KeyPartFive
        {
            get { return _keyPartFive; }
            set { _keyPartFive = value; }
        }

        public string KeyPartSix
        {
            get { return _keyPartSix; }
            set { _keyPartSix = value; }
        }

        public string KeyPartSeven
        {
            get { return _keyPartSeven; }
            set { _keyPartSeven = value; }
        }

        public string KeyPartEight
        {
            get { return _keyPartEight; }
            set { _keyPartEight = value; }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set { _isActive = value; }
        }

        public List<EventHandler<LoadCompletedEventArgs>> ChangeHandlers
        {
            get
            {
                return _changeHandlers;
            }
            private set { _changeHandlers = value; }
        }

        #endregion

        #region Constructor

        public ResourceKey()
        {
            ChangeHandlers = new List<EventHandler<LoadCompletedEventArgs>>();
        }

        #endregion

        #region Methodes

        /// <summary>
        /// Parts are joined in the order one, two, three, four, seven, five, six, eight, then the
        /// flag. For example, parts "a" to "h" with IsActive true give "a/b/c/d/g/e/f/h/True".
        /// Changing this order changes every key produced.
        /// </summary>
        public string BuildKey()
        {
            return JoinSegments(KeyPartOne, KeyPartTwo, KeyPartThree, KeyPartFour, KeyPartSeven, KeyPartFive, KeyPartSix, KeyPartEight, IsActive.ToString());
        }

        /// <summary>
        /// String.Join writes null entries as empty text, so unset parts leave adjacent slashes and
        /// every later part keeps its position.
        /// </summary>
        public static string JoinSegments(params string[] strings)
        {
            return String.Join("/", strings);
        }

        #endregion
    }
}
