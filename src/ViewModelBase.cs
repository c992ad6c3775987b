/*
 * Gives view models change notification: setPropertyValue stores a value and raises
 * PropertyChanged only when it differs by default equality, returning whether it changed.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace RalneVan.SecurityPatch.Tls
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Methods

        protected bool setPropertyValue<T>(ref T property, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(property, value)) return false;
            property = value;
            onPropertyChanged(propertyName);
            return true;
        }

        protected virtual void onPropertyChanged(string propertyName)
        {
            // Without subscribers nothing is raised.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Methods
    }
}
