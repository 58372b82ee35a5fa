/*
 * Pairs a list of items with a long Total count for paged results.
 */
using System.Collections.Generic;
using TelemedicineDicomListener.DAL;

namespace TelemedicineDicomListener.Models;

public class Paged<T>
{
    public List<T> Items { get; set; }

    public long Total { get; set; }
}
