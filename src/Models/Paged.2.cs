using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelemedicineDicomListener.Models
{
    public class Paged<T>
    {
        /// <summary>
        /// Total is the full count of matching records, not Items.Count, so callers can page
        /// through results.
        /// </summary>
        public List<T> Items { get; set; }
        public long Total { get; set; }
    }
}
