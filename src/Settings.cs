/*
 * YAML-serialized settings: registry values by name, and address entries by email.
 */
using System.Collections.Generic;

namespace SylaTra;

internal class Settings
{
    public Dictionary<string, string> Key2Value { get; set; } = new();
    public Dictionary<string, string> Addresses { get; set; } = new();
}
