/*
 * Arguments of ProfileStorage's profile events: a message and the profile it is about.
 */
using System;

namespace BrireNex.Core.Types
{
    public class ProfileEventArgs : EventArgs
    {
        public string Data { get; set; }

        public Profile profile { get; set; }
    }
}
