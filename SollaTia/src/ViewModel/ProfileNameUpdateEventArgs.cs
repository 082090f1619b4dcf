using System;

namespace SollaTia.ViewModel
{
    /// <summary>
    /// Event argument for the firing of the ProfileNameUpdateEventHandler
    /// </summary>
    public class ProfileNameUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// Name is optional and may stay null.
        /// </summary>
        public ProfileNameUpdateEventArgs(string? name = null)
        {
            Name = name;
        }

        public string? Name { get; }
    }
}
