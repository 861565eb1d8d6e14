/*
 * Event data pairing a changed Database with the name of its changed property.
 */
using System;

namespace Belroto.Audit.Usage.Core.Catalog
{
    public class DatabaseChangedEventArgs : EventArgs
    {
        public Database Database { get; set; }

        public string? PropertyName { get; set; }
    }
}
