/*
 * Event data pairing a changed User with the name of its changed property.
 */
using System;

namespace Belroto.Audit.Usage.Core.Catalog
{
    public class UserChangedEventArgs : EventArgs
    {
        public User User { get; set; }

        public string? PropertyName { get; set; }
    }
}
