/*
 * Describes one catalogued user or server account with an Include flag. Include, Name and IsServer
 * raise PropertyChanged through SetProperty, while Id and LastCataloged change without
 * notification.
 */
using NodaTime;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Belroto.Audit.Usage.Core.Catalog
{
    public class User : INotifyPropertyChanged
    {
        public int Id { get; set; }

        public bool Include { get { return include; } set { SetProperty(ref include, value); } }
        public Instant? LastCataloged { get; set; }

        public required string Name {
            get { return name; }
            set { SetProperty(ref name, value); }
        }
        public required bool IsServer
        {
            get { return isServer; }
            set { SetProperty(ref isServer, value); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when the new value differs under default equality, so
        /// renaming "ann" to "Ann" notifies but setting "Ann" again does not.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// New users start included.
        /// </summary>
        private bool include = true;
        private string name;
        private bool isServer;
    }
}
