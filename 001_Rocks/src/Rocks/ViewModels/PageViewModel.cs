/*
 * Holds the display state of one tab page for data binding: its text, tooltip, width, kind, the
 * brushes for its font and tab, and three flags for error, draft and missing. Each property is a
 * private backing field that the getter returns as is and that is written only through the
 * inherited SetProperty, so every write takes the same path and no property depends on another.
 */
using System.Windows.Media;

namespace Rocks.ViewModels
{
    public class PageViewModel : BaseRocksViewModel
    {
        /// <summary>
        /// Backing fields like this one are assigned only inside SetProperty; writing one directly
        /// would skip whatever the base class does when a value changes.
        /// </summary>
        int _TabWidth;
        public int TabWidth
        {
            get { return _TabWidth; }
            set
            {
                SetProperty(ref _TabWidth, value);
            }
        }

        string _TabText;
        public string TabText
        {
            get { return _TabText; }
            set
            {
                SetProperty(ref _TabText, value);
            }
        }

        string _Text;
        public string Text
        {
            get { return _Text; }
            set
            {
                SetProperty(ref _Text, value);
            }
        }

        string _TabTooltip;
        public string TabTooltip
        {
            get { return _TabTooltip; }
            set
            {
                SetProperty(ref _TabTooltip, value);
            }
        }

        PageType _Type;
        public PageType Type
        {
            get { return _Type; }
            set
            {
                SetProperty(ref _Type, value);
            }
        }

        /// <summary>
        /// Brush comes from System.Windows.Media, so both colour properties hold WPF brush objects
        /// rather than plain colour values.
        /// </summary>
        Brush _FontColor;
        public Brush FontColor
        {
            get { return _FontColor; }
            set
            {
                SetProperty(ref _FontColor, value);
            }
        }

        Brush _TabColor;
        public Brush TabColor
        {
            get { return _TabColor; }
            set
            {
                SetProperty(ref _TabColor, value);
            }
        }

        bool _IsError;
        public bool IsError
        {
            get { return _IsError; }
            set
            {
                SetProperty(ref _IsError, value);
            }
        }

        bool _IsDraft;
        public bool IsDraft
        {
            get { return _IsDraft; }
            set
            {
                SetProperty(ref _IsDraft, value);
            }
        }

        bool _IsMissing;
        public bool IsMissing
        {
            get { return _IsMissing; }
            set
            {
                SetProperty(ref _IsMissing, value);
            }
        }
    }
}
