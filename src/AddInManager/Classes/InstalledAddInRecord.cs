/*
 * One entry of the installed-add-ins store, holding the catalogue update date as text and the
 * add-in's relative file paths.
 */
using System;
using System.Collections.Generic;

namespace AddInManager.Classes
{
    public class InstalledAddInRecord
    {
        public string ID { get; set; }
        public string AddInName { get; set; }
        public DateTime InstalledDate { get; set; }
        public string Update_Date { get; set; }
        public string DownloadUrl { get; set; }
        public List<string> Files { get; set; }

        /// <summary>
        /// Files starts as an empty list, so readers never get null from a new record.
        /// </summary>
        public InstalledAddInRecord()
        {
            Files = new List<string>();
        }
    }
}
