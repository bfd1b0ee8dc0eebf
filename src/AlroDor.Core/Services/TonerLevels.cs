/*
 * Carries up to four nullable toner levels, one per colour; HasAnyLevel reports whether at least
 * one is set.
 */
namespace AlroDor.Core.Services
{
    public class TonerLevels
    {
        public int? Black { get; set; }
        public int? Cyan { get; set; }
        public int? Magenta { get; set; }
        public int? Yellow { get; set; }

        public bool HasAnyLevel => Black.HasValue || Cyan.HasValue || Magenta.HasValue || Yellow.HasValue;
    }
}
