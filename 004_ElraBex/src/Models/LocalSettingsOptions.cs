/*
 * Holds a settings file path and an optional transient flag.
 */
namespace ElraBex.Models
{
    public class LocalSettingsOptions
    {
        public string LocalSettingsFile { get; set; }
    
        public bool? IsTransient { get; set; }
    }
}
