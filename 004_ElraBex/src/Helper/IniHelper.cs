/*
 * Adds a lookup on an INI section returning the value of the first key whose name matches exactly,
 * case included, or null when none does.
 */
using IniParser.Model;
using System.Linq;

namespace ElraBex.Helper;

public static class IniHelper
{
    public static string GetValueOfFirstKey(this SectionData section, string keyName)
    {
        return section.Keys.FirstOrDefault(k => k.KeyName.Equals(keyName))?.Value;
    }
}
