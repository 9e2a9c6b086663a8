using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using BrarotecRSS.Common;

namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// Provides a collection that notifies a bound control when a change is made.
    /// </summary>
    public class FeedItemCollection : List<FeedItem>, INotifyPropertyChanged
    {
        /// <summary>
        /// Only changes to these properties are saved to the feed item index. Starred is included,
        /// but liked and shared are not.
        /// </summary>
        public static readonly string[] saSaveItemProperties = { "IsRead", "IsStarred" };
        #region Public Events

        /// <summary>
        /// Occurs when the collection changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Constructors

        public FeedItemCollection()
        {
        }

        #endregion

        #region Protected and Private Methods

        #region Events

        #region Items
        /// <summary>
        /// Adds an item and watches it for changes that must be saved to the index.
        /// </summary>
        /// <param name="fiItem"></param>
        void Add(FeedItem fiItem)
        {
            fiItem.PropertyChanged += fiItem_PropertyChanged;

            base.Add(fiItem);
        }

        void fiItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            FeedItem fiItem = sender as FeedItem;

            foreach (string sProperty in saSaveItemProperties)
            {
                if (sProperty == e.PropertyName)
                {
                    // Stops at the first matching name, so each change updates the index once.
                    App.MainView.UpdateFeedItemIndex(fiItem);

                    break;
                }
            }
        }

        /// <summary>
        /// A null property name makes bindings re-read the whole collection.
        /// </summary>
        public void ForceUpdate()
        {
            NotifyPropertyChanged(null);
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> events.
        /// </summary>
        /// <param name="propertyName">Property</param>
        private void NotifyPropertyChanged( string propertyName )
        {
            PropertyChangedEventHandler pceHandler = PropertyChanged;

            if ( pceHandler != null )
            {
                pceHandler( this, new PropertyChangedEventArgs( propertyName ) );
            }
        }
        #endregion
        #endregion
        #endregion
    }
}
