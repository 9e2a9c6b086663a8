/*
 * A bindable record of one feed's name, site URL, feed URL, description, category and selection
 * flag. Each setter stores a new value and raises PropertyChanged with the property's name only
 * when the value differs, so bound views skip redundant refreshes. CompareTo orders instances by
 * Name for sorting.
 */
using System;
using System.ComponentModel;

namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// Represents a preview of a feed (Name, HtmlUrl, FeedUrl).
    /// </summary>
    public class FeedProperties : INotifyPropertyChanged, IComparable<FeedProperties>
    {
        /// <summary>
        /// The strings start empty rather than null, so getters return empty text and CompareTo
        /// works on a fresh instance until a caller assigns null.
        /// </summary>
        string sName = string.Empty;
        string sHtmlUrl = string.Empty;
        string sFeedUrl = string.Empty;
        string sDescription = string.Empty;
        string sCategory = string.Empty;

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Defaults to false, so a new instance starts unselected.
        /// </summary>
        private bool bSelected;
        public bool Selected
        {
            get { return bSelected; }
            set
            {
                if (bSelected != value)
                {
                    bSelected = value;
                    NotifyPropertyChanged("Selected");
                }
            }
        }

        public string Name
        {
            get { return sName; }
            set
            {
                // String inequality compares by value, so assigning an equal string raises no
                // event. Every setter below follows the same pattern.
                if (sName != value)
                {
                    sName = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }
        public string HtmlUrl
        {
            get { return sHtmlUrl; }
            set
            {
                if (sHtmlUrl != value)
                {
                    sHtmlUrl = value;
                    NotifyPropertyChanged("HtmlUrl");
                }
            }
        }
        public string FeedUrl
        {
            get { return sFeedUrl; }
            set
            {
                if (sFeedUrl != value)
                {
                    sFeedUrl = value;
                    NotifyPropertyChanged("FeedUrl");
                }
            }
        }
        public string Description
        {
            get { return sDescription; }
            set
            {
                if (sDescription != value)
                {
                    sDescription = value;
                    NotifyPropertyChanged("Description");
                }
            }
        }
        public string Category
        {
            get { return sCategory; }
            set
            {
                if (sCategory != value)
                {
                    sCategory = value;
                    NotifyPropertyChanged("Category");
                }
            }
        }

        // Used to notify Silverlight that a property has changed.
        private void NotifyPropertyChanged(String propertyName)
        {
            // Copying the delegate to a local keeps the null check and the call on the same
            // instance, even if a subscriber detaches in between.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        /// <summary>
        /// Sorting uses Name alone, so feeds with the same name compare equal whatever their URLs.
        /// A null other throws.
        /// </summary>
        public int CompareTo(FeedProperties other)
        {
            return this.Name.CompareTo(other.Name);
        }
    }
}
