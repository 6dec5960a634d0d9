/*
 * Carries a navigation request either by page name, optionally with a dictionary of parameters, or
 * as a ready Page object; the form not used stays at its default.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace GUILib
{
	public class SuiteNavEventArgs : EventArgs
	{
		/// <summary>
		/// Starts as "", so a request built from a Page object reports an empty name rather than
		/// null, and its PageParams stays null.
		/// </summary>
		private readonly String newPage = "";
		private readonly Page newPageObj;
		Dictionary<string, object> pageParams;

		public SuiteNavEventArgs(String newPage)
		{
			this.newPage = newPage;
		}

		public SuiteNavEventArgs(String newPage, Dictionary<string, object> pageParams)
		{
			this.newPage = newPage;
			this.pageParams = pageParams;
		}

		public SuiteNavEventArgs(Page newPageObj)
		{
			this.newPageObj = newPageObj;
		}

		public string NewPage {
			get { return newPage; }
		}

		public Page NewPageObj
		{
			get { return newPageObj; }
		}

		public Dictionary<string, object> PageParams
		{
			get { return pageParams; }
			// The only settable member; the dictionary is stored by reference, so later changes by
			// the caller are visible to the receiver.
			set { pageParams = value; }
		}
	}
}
