/*
 * Carries exported settings as two string maps: named registry values, and address-book entries
 * keyed by email.
 */
using System.Collections.Generic;

namespace SylaTra
{
    class Settings
    {
        public Dictionary<string, string> Key2Value { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Addresses { get; set; } = new Dictionary<string, string>();
    }


}
