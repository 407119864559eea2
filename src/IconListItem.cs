/*
 * Plain data holder for one entry of an icon list: its text, image paths for the normal, selected
 * and hover states, a visibility, and flags marking which section the entry stands for.
 */
using System.Windows;

namespace DorriTor
{
    class IconListItem
    {
        /// <summary>
        /// Only these two get non-default values; every other flag, IsEnabled included, starts
        /// false and the strings start null.
        /// </summary>
        public IconListItem()
        {
            ShowTextWhenSelected = true;
            Visibility = Visibility.Visible;
        }

        public string Text { get; set; }
        public string Image { get; set; }
        public string SelectedImage { get; set; }
        public string MouseoverImage { get; set; }
        public Visibility Visibility { get; set; }
        public bool IsDashboard { get; set;}
        public bool IsUsers { get; set; }
        public bool IsHistory { get; set; }
        public bool IsPolicies { get; set; }
        public bool IsLogs { get; set; }
        public bool IsUserDirectory { get; set; }
        public bool IsDNS { get; set; }
        public bool IsTLS { get; set; }
        public bool IsUserPreview { get; set; }
        public bool IsMedia { get; set; }
        public bool IsWelcome { get; set; }
        public bool IsImport { get; set; }
        public bool IsExpandable { get; set; }
        public bool ShowTextWhenSelected { get; set; }
        public bool IsEnabled { get; set; }
    }
}
