using System;
using System.Collections.Generic;

namespace App.Columns
{
    /// <summary>
    /// A read workbook: its sheet names in workbook order, the grid of each sheet that could be
    /// read, and whether its dates count from 1904.
    /// </summary>
    internal sealed class PackageIndex
    {
        public bool IsEnabled { get; set; }

        public List<string> Names { get; } = new List<string>();

        public Dictionary<string, CellGrid> Lookup { get; } = new Dictionary<string, CellGrid>(StringComparer.Ordinal);
    }
}
