using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlTypes;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using MiveRex;
using Evvevik.Utilities;
using Evvevik.Diagnostics;
using Evvevik.IO.Isolated;
using Evvevik.IO.Compression;
using Evvevik.Net;
using System.Xml.Schema;
using System.Runtime.Serialization.Json;
using BrarotecRSS.Database;
using System.Windows.Resources;
using System.Net.NetworkInformation;
using System.Windows.Interop;

namespace BrarotecRSS.Syndication
{
	/// <summary>
	/// Storage contract for feeds and feed items. Most changes return false on failure instead of
	/// throwing, and several write the new ID back into the object passed in, so callers must keep
	/// that same object. Shutdown writes pending changes to the file while ClearShutdown drops
	/// them. Long maintenance work reports its end through the events declared here.
	/// </summary>
	public interface IFeedDatabase
    {
		// OnDeleteInvalidIndexesComplete - event triggered after completion of index delete process
		event EventHandler<RebuildIndexEventArgs> OnDeleteInvalidIndexesComplete;

		// OnImportComplete - event triggered after database import process
		event EventHandler<ImportEventArgs> OnImportComplete;

		// OnRebuildIndexComplete - event triggered after completion of index rebuild process
		event EventHandler<RebuildIndexEventArgs> OnRebuildIndexComplete;

		// OnRebuildIndexNeeded - event triggered after detecting a need for index rebuild
		event EventHandler<EventArgs> OnRebuildIndexNeeded;

        #region database database overload processes

        #region startup and shutdown

		// Initialize - open isolatedstorage database file and read startup structure
		// Returns false if failed
		bool Initialize();

        #endregion

        #region handling feeds

        #region singular processes

        // AddModify - add a new feed or modify an existing feed
        // Returns false if failed.  New feed ID is updated in the incoming fFeed
        bool AddModify(Feed fFeed);

        // Delete - delete a feed and all assciated feed items
        // Returns false if failed
        bool Delete(Feed fFeed);

        #endregion

		// Load feed unread count values
		void LoadUnreadCounts(IEnumerable<Feed> feFeeds);

		#endregion

		#region handling feed items

        #region singular processes

        // SelectFeed - returns the feeds associated with the incoming feed Id int
        // Returns null if unsuccessful
        List<Feed> SelectFeed(int iFeedId);

		// AddModify - add or modify a feed item
		// Returns false if failed.  Adds feed item ID int to incoming fFeedItem
		bool AddModify(FeedItem fFeedItem);

        // AddModify - add or modify a feed item
        // Returns false if failed.  Adds feed item ID int to each incoming fFeedItem
        bool AddModify(List<FeedItem> filFeedItems);

        // AddModifyIndex - add or modify a feed index item
        // Returns false if failed.  Updates feed item ID int to each incoming FeedIndexItem
        bool AddModifyIndex(FeedItem fFeedItem);

	    // Delete - delete a feed item based on Id
	    // Returns false if failed
	    bool Delete(FeedItem fFeedItem);

	    // Delete - delete the list of feed items
	    // Returns false if failed
	    bool Delete(List<FeedItem> filFeedItems);

		// Select current mask status for an existing item
		void LoadCurrentStatus(FeedItem fiItem);

        #endregion

        #region feed list processes

		// MarkAllRead - marks all items read in a select list
		// Returns false if failed
		bool MarkAllRead(int iFeedId);

		// Read IFeedDatabase to filter feed items into a FeedItem collection
		List<FeedItem> Select(int iFeedId, FeedContinuation fcContinuation, bool bPaging = true, int iFeedItemId = -1, BackgroundWorker bwWorker = null);

        // Select - returns a complet FeedItem object associated with the incoming feed Id int
        // Returns null if unsuccessful
        FeedItem Select(int iFeedItemId);

        // SelectStarred - returns a collection of FeedItem
        List<FeedItem> SelectStarred(FeedContinuation fcContinuation, int iFeedItemId = -1);

        // SelectUnread - returns a collection of FeedItem
        List<FeedItem> SelectUnread(FeedContinuation fcContinuation, int iFeedItemId = -1);

        #endregion

        #region shutdown overloads

		// Shutdown - write all changes back to the database file maintaining database structure integrity
		void Shutdown();

		// ClearShutdown - clear all changes without writing back to the database file
		void ClearShutdown();

        #endregion

        #region import and maint.

		// ImportDatabase - Imports database content in XML format
		void ImportDatabase();

		// ExportV1Database - Exports database content in XML format
		void ExportV1Database();

		// DeleteInvalidIndexes - Delete indexes that do not have valid database entries
		void DeleteInvalidIndexes();

		// RebuildIndexes - rebuild indexes
		void RebuildIndexes();

		#endregion

		#endregion

        #endregion
    }
}
