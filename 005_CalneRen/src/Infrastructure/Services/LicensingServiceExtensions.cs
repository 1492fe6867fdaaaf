using CalneRen.Models;
using JaltaRel;

namespace CalneRen.Infrastructure.Services
{
    public static class LicensingServiceExtensions
    {
        /// <summary>
        /// Configuration and AccessLevel are the same four levels in the same order.
        /// </summary>
        public static bool ValidAccessExists(this LicensingService licensingService, Configuration configuration)
        {
            return licensingService.ValidAccessExists((AccessLevel)configuration);
        }
    }
}
