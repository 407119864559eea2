/*
 * Plain record of one log file for a list view. It has display strings for size and modification
 * date, plus a numeric size and a DateTime used for sorting.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace DorriTor
{
    class Log
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Size { get; set; }
        public string DateModified { get; set; }

        public string NameSort
        {
            get
            {
                return Name;
            }
        }
        public Int64 SizeSort { get; set; }

        public DateTime DateModifiedSort { get; set; }
    }
}
