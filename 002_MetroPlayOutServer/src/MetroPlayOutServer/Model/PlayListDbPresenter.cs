using SQLite.Net.Attributes;
using System;

namespace MetroPlayOutServer.Model
{
    /// <summary>
    /// The stored copy of a line's playlist for one date, as the remote server sent it.
    /// </summary>
    public class PlayListDbPresenter
    {
        [PrimaryKey, Unique]
        public string Key { get; set; }
        public int MetroId { get; set; }
        /// <summary>The local date's midnight in UTC.</summary>
        public DateTime UtcDate { get; set; }
        public string Xml { get; set; }
    }
}
