/*
 * Holds a data source's specific settings as string pairs, starting empty.
 */
using System.Collections.Generic;

namespace CALLATIA.Structure.Shared.Data
{
    public class DataSourceConfiguration
    {
        public Dictionary<string, string> SpecificProperties { get; set; } = new Dictionary<string, string>();
    }
}
