/*
 * Holds a language's display name and ISO name, and prints and sorts by the display name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using System.IO.IsolatedStorage;

namespace BrarotecRSS
{
    public class Language : IComparable<Language>
    {
        public string Name { get; set; }
        public string IsoName { get; set; }
        public override string ToString()
        {
            return Name;
        }
        /// <summary>
        /// Orders by Name using string.CompareTo, so both this Name and other must be non-null.
        /// </summary>
        public int CompareTo(Language other)
        {
            return this.Name.CompareTo(other.Name);
        }
    }

}
