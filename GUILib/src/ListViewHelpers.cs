/*
 * Returns a ListView's selected items in the order they appear in Items, rather than the order
 * they were selected in.
 */
using System;
using System.Collections;
using System.Windows.Controls;
using System.Collections.Generic;

namespace GUILib
{
	public class ListViewHelpers
	{
		public static IList SortedSelectedItems(ListView listView)
		{
			ArrayList selectedItems;
			IList srcItems;
			Int32 count;
			object item;
			List<Object> newList;

			selectedItems = new ArrayList(listView.SelectedItems);
			srcItems = listView.Items;

			count = srcItems.Count;
			newList = new List<Object>();
			// Matching is by reference, and each match is removed from the working copy so it
			// cannot be taken twice; the cost grows with items times selected items.
			for (int j = 0; j < count; j++)
			{
				item = srcItems[j];
				for (int k = 0; k < selectedItems.Count; k++)
				{
					object selected = selectedItems[k];
					if (item == selected)
					{
						newList.Add(selected);
						selectedItems.RemoveAt(k);
						break;
					}
				}
			}

			// If any selected object was not found in Items, the original SelectedItems is
			// returned unsorted instead of a partial list.
			if (newList.Count != listView.SelectedItems.Count)
			{
				return listView.SelectedItems;
			}

			return newList;
		}
	}
}
