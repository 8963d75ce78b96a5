/*
 * One row of the add-in list as produced by AddInListBuilder.Build, combining catalogue data,
 * local file state and the computed status.
 */
using System;

namespace AddInManager.Classes
{
    public class AddInListItem
    {
        public string ID { get; set; }
        public string Titel { get; set; }
        public string AddInName { get; set; }
        public string Description { get; set; }
        public string CatalogUpdateDate { get; set; }
        /// <summary>
        /// Null when there is no install record or its date could not be read.
        /// </summary>
        public DateTime? InstalledDate { get; set; }
        public AddInStatus Status { get; set; }
        public bool IsFromCatalog { get; set; }
        public bool FileExists { get; set; }
        public string FilePath { get; set; }
        public string DownloadUrl { get; set; }
    }
}
