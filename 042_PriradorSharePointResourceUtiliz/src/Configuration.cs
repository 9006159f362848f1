/*
 * Holds the view's display settings in ViewConfig and provides ReentrancyGuard, which marks a code
 * region as active either globally or per integer key. ViewConfig is a plain property bag: every
 * setter stores its value unchanged and every getter returns it. ReentrancyGuard keeps its state
 * in static members shared by all guards in the process. Only the guard that first switches a flag
 * or key on may switch it off again, so nested guards for the same scope leave the outer one in
 * charge. Guards are disposable, so a using block releases them when it ends.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    /// <summary>
    /// No property checks its value, and none depends on another, so any combination of settings
    /// can be stored.
    /// </summary>
    public class ViewConfig
    {

        /// <summary>
        /// Nothing is initialised here, so until they are assigned the ints are 0, the bools are
        /// false, and Width and Height are null.
        /// </summary>
        public ViewConfig()
        {
        }

        private string width;
        /// <summary>
        /// Width and Height are stored as strings, unlike the int ViewWidth. Nothing in this class
        /// parses or checks them.
        /// </summary>
        public string Width
        {
            get
            {
                return width;
            }
            set
            {
                width = value;
            }
        }

        private string height;
        public string Height
        {
            get
            {
                return height;
            }
            set
            {
                height = value;
            }
        }

        private int defaultTimeScale;
        public int DefaultTimeScale
        {
            get
            {
                return defaultTimeScale;
            }
            set
            {
                defaultTimeScale = value;
            }
        }

        /// <summary>
        /// The colour settings are plain ints. Nothing in this class interprets or range-checks
        /// them.
        /// </summary>
        private int taskColor;
        public int TaskColor
        {
            get
            {
                return taskColor;
            }
            set
            {
                taskColor = value;
            }
        }

        private int progressBarColor;
        public int ProgressBarColor
        {
            get
            {
                return progressBarColor;
            }
            set
            {
                progressBarColor = value;
            }
        }

        private int summaryColor;
        public int SummaryColor
        {
            get
            {
                return summaryColor;
            }
            set
            {
                summaryColor = value;
            }
        }

        private int milestoneColor;
        public int MilestoneColor
        {
            get
            {
                return milestoneColor;
            }
            set
            {
                milestoneColor = value;
            }
        }

        private int splitterPosition;
        public int SplitterPosition
        {
            get
            {
                return splitterPosition;
            }
            set
            {
                splitterPosition = value;
            }
        }

        private int stopExpandLevel;
        public int StopExpandLevel
        {
            get
            {
                return stopExpandLevel;
            }
            set
            {
                stopExpandLevel = value;
            }
        }

        private int firstDayOfWeek;
        public int FirstDayOfWeek
        {
            get
            {
                return firstDayOfWeek;
            }
            set
            {
                firstDayOfWeek = value;
            }
        }

        private int firstWeekOfYear;
        public int FirstWeekOfYear
        {
            get
            {
                return firstWeekOfYear;
            }
            set
            {
                firstWeekOfYear = value;
            }
        }

        private bool showWeekNumbers;
        public bool ShowWeekNumbers
        {
            get
            {
                return showWeekNumbers;
            }
            set 
            { 
                showWeekNumbers = value; 
            }
        }

        private bool showFindAndFilterPanel;
        public bool ShowFindAndFilterPanel
        {
            get
            {
                return showFindAndFilterPanel;
            }
            set 
            { 
                showFindAndFilterPanel = value; 
            }
        }

        private int scrollToTaskMode;
        public int ScrollToTaskMode
        {
            get
            {
                return scrollToTaskMode;
            }
            set
            {
                scrollToTaskMode = value;
            }
        }

        /// <summary>
        /// The two thresholds are stored independently, so nothing here prevents YellowThreshold
        /// from exceeding RedThreshold.
        /// </summary>
        private int yellowThreshold;
        public int YellowThreshold
        {
            get
            {
                return yellowThreshold;
            }
            set 
            { 
                yellowThreshold = value; 
            }
        }

        private int redThreshold;
        public int RedThreshold
        {
            get
            {
                return redThreshold;
            }
            set
            {
                redThreshold = value;
            }
        }

        private bool showLegend;
        public bool ShowLegend
        {
            get
            {
                return showLegend;
            }
            set 
            { 
                showLegend = value; 
            }
        }

        private bool gradient;
        public bool Gradient
        {
            get
            {
                return gradient;
            }
            set
            {
                gradient = value;
            }
        }

        private bool ganttHLine;
        public bool GanttHLine
        {
            get
            {
                return ganttHLine;
            }
            set
            {
                ganttHLine = value;
            }
        }

        private bool showPrintButton;
        public bool ShowPrintButton
        {
            get
            {
                return showPrintButton;
            }
            set
            {
                showPrintButton = value;
            }
        }

        private int viewWidth;
        public int ViewWidth
        {
            get
            {
                return viewWidth;
            }
            set
            {
                viewWidth = value;
            }
        }

        private int pagingMode;
        public int PagingMode
        {
            get
            {
                return pagingMode;
            }
            set
            {
                pagingMode = value;
            }
        }

        private int fitDateInterval;
        public int FitDateInterval
        {
            get
            {
                return fitDateInterval;
            }
            set
            {
                fitDateInterval = value;
            }
        }

    }

    /// <summary>
    /// Callers can check IsGlobalActive or IsKeyActive to detect that they are already inside a
    /// guarded region.
    /// </summary>
    internal sealed class ReentrancyGuard : IDisposable
    {
        /// <summary>
        /// The values are always null, so the dictionary works only as a set of active keys.
        /// Because it is static, it is shared by every guard.
        /// </summary>
        private static Dictionary<int, object> activeKeys = new Dictionary<int, object>();
        public static bool IsGlobalActive { get; private set; }
        public static bool IsKeyActive(int key)
        {
            return activeKeys.ContainsKey(key);
        }

        /// <summary>
        /// A guard owns the global flag only if the flag was off when it was created. If an outer
        /// guard owns it, a nested guard does not, and releasing the inner guard leaves the flag
        /// set until the outer one releases. Setting the flag again when it is already true changes
        /// nothing.
        /// </summary>
        public ReentrancyGuard()
        {
            if (!IsGlobalActive)
            {
                OwnsGuard = true;
            }
            IsGlobalActive = true;
        }

        /// <summary>
        /// The key is added only when absent. This avoids a duplicate-key exception from
        /// Dictionary.Add, and a second guard for an active key does not own it.
        /// </summary>
        public ReentrancyGuard(int key)
        {
            Key = key;
            keyed = true;
            if (!activeKeys.ContainsKey(key))
            {
                activeKeys.Add(key, null);
                OwnsGuard = true;
            }
        }

        /// <summary>
        /// Release undoes the shared state only when this is true.
        /// </summary>
        public bool OwnsGuard { get; private set; }

        public int Key { get; private set; }

        /// <summary>
        /// This is needed because Key alone cannot tell the two constructors apart: a global guard
        /// and a guard made with key 0 both have Key 0.
        /// </summary>
        private bool keyed;

        /// <summary>
        /// Release can be called more than once, because clearing OwnsGuard makes every later call
        /// do nothing.
        /// </summary>
        public void Release()
        {
            if (OwnsGuard)
            {
                // A keyed guard removes its key from activeKeys, whatever its value. Only a
                // global guard clears IsGlobalActive.
                if (keyed)
                {
                    activeKeys.Remove(Key);
                    Key = 0;
                }
                else
                {
                    IsGlobalActive = false;
                }
                OwnsGuard = false;
            }
        }

        /// <summary>
        /// Within a using block, leaving the block releases the guard even when an exception is
        /// thrown.
        /// </summary>
        public void Dispose()
        {
            Release();
        }
    }
}
