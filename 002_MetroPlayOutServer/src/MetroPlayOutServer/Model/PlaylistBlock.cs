using System;
using System.Collections.Generic;

namespace MetroPlayOutServer.Model
{
    /// <summary>
    /// One ad block of a playlist: its start time of day and its movies in play order.
    /// </summary>
    public class PlaylistBlock
    {
        public TimeSpan Time { get; set; }

        public List<Movie> Movies { get; } = new List<Movie>();
    }
}
