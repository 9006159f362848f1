/*
 * Extension methods for SharePoint webs and lists. Two of them are linear lookups that map a list
 * title to its ID text and an ID back to its title. The third shuffles any IList in place.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

namespace Prirador.MediaPlayer
{
    public static class Extension
    {
        /// <summary>
        /// Returns the ID, as Guid text, of the first list whose Title equals displayName exactly
        /// and case-sensitively. Returns null when no list matches.
        /// </summary>
        public static string TryGetListID(this SPWeb web, string displayName)
        {
            foreach (SPList list in web.Lists)
            {

                if (list.Title == displayName)
                    return list.ID.ToString();

            }
            return null;
        }

        public static string TryGetListName(this SPWeb web, Guid id)
        {
            foreach (SPList list in web.Lists)
            {

                if (list.ID == id)
                    return list.Title;

            }
            return null;
        }

        /// <summary>
        /// Fisher–Yates shuffle: position n takes a random element from 0..n. For 3 items, n=2
        /// picks k in 0..2, then n=1 picks k in 0..1. Lists with 0 or 1 items are left unchanged.
        /// </summary>
        public static void Shuffle<T>(this IList<T> list)
        {
            Random rng = new Random();
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }
    }
}
